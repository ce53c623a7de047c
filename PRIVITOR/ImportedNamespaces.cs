// Namespaces that files import but take no type from.
namespace PRIVITOR.MFWSR.Error { }
namespace PRIVITOR.Logic.SessionMaintainer { }
namespace PRIVITOR.AppContext.Utils { }
namespace PRIVITOR.AppContext.Logger { }
namespace PRIVITOR.ObjectSummary { }
namespace PRIVITOR.WebClasses.Exceptions { }
namespace PRIVITOR.RestCommon { }
namespace CyviRel.Web.Service.Attributes { }
namespace CyviRel.Web.Service.Exceptions { }
namespace CyviRel.Web.Service.Util { }
namespace CyviRel.Web.Service.Parser { }
namespace CyviRel.Web.Service.Context.Commands { }
namespace CyviRel.Web.Service.Container { }
