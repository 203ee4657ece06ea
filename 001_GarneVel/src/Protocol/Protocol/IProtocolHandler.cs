namespace GarneVel.Protocol.Protocol;

/// <summary>Turns a protocol activation's address into the page to open: (handled, url).</summary>
internal interface IProtocolHandler
{
    Tuple<bool, string> HandleProtocol(Uri protocol);
}
