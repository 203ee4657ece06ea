namespace Serilog.Events { }
