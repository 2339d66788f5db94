// Stand-in for the AppEngine host's base of Web API controllers.
using System.Web.Http;

namespace CylaLia.AppEngine.Base.Infrastructure.Controllers.API
{
    public abstract class AppEngineController : ApiController
    {
    }
}
