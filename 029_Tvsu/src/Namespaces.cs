// Namespaces the engine's files import that hold no type any of their lines uses.
namespace Common.TVTHelper { }
namespace Common.TVTRegistry { }
namespace IBM.EasyInstall { }
namespace IBM.TVT.AppModule.BreakLogo { }
namespace IBM.TVT.RuntimeInfo { }
namespace IBM.TVT.Site { }
namespace Tvt.Helpcenter.BootswatchInterface { }
