/*
 * Web API authorization filter that admits a request only when the client's IP address is a key in
 * WeightServiceController.Clients. Otherwise it sets a 401 Unauthorized response, which stops the
 * action. Blank or whitespace addresses are always rejected.
 */
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using CylaLia.Gateway.Plugin.Controllers;
using CylaLia.Gateway.Plugin.Extensions;

namespace CylaLia.Gateway.Plugin.Security
{
    public class WeightServiceAuthorizeAttribute : AuthorizeAttribute
    {
        public override void OnAuthorization(HttpActionContext actionContext)
        {
            string clientIpAddress = actionContext.Request.GetClientIpAddress();
            lock (WeightServiceController.Clients)
            {
                if (string.IsNullOrWhiteSpace(clientIpAddress) ||
                    WeightServiceController.Clients == null || !WeightServiceController.Clients.ContainsKey(clientIpAddress))
                {
                    actionContext.Response = new HttpResponseMessage(HttpStatusCode.Unauthorized);
                }
            }
        }
    }
}
