/*
 * Works out the client IP address for both System.Web requests and Web API request messages. The
 * HttpRequest overload uses proxy headers first and then the direct host address. The
 * HttpRequestMessage overload reads the remote address from the WCF endpoint property or the OWIN
 * context. It also swaps the IPv6 loopback for this machine's first IPv4 address.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Web;

namespace CylaLia.Gateway.Plugin.Extensions
{
    public static class HttpRequestExtensions
    {
        private const string RemoteEndpointMessage = "System.ServiceModel.Channels.RemoteEndpointMessageProperty";
        private const string OwinContext = "MS_OwinContext";

        public static string GetClientIpAddress(this HttpRequest request)
        {
            // CF-CONNECTING-IP takes precedence over X-Forwarded-For, which takes precedence over
            // UserHostAddress. Header values are returned exactly as sent.
            if (request.Headers["CF-CONNECTING-IP"] != null)
            {
                return request.Headers["CF-CONNECTING-IP"];
            }

            if (request.ServerVariables["HTTP_X_FORWARDED_FOR"] != null)
            {
                return request.ServerVariables["HTTP_X_FORWARDED_FOR"];
            }

            return request.UserHostAddress;
        }

        public static string GetClientIpAddress(this HttpRequestMessage request)
        {
            if (request.Properties.ContainsKey(RemoteEndpointMessage))
            {
                dynamic remoteEndpoint = request.Properties[RemoteEndpointMessage];
                if (remoteEndpoint != null)
                {
                    // For example, a local caller seen as "::1" is reported as the host's IPv4
                    // address, while any other address passes through unchanged.
                    return remoteEndpoint.Address == "::1" ? GetLocalIPAddress() : remoteEndpoint.Address;
                }
            }

            if (request.Properties.ContainsKey(OwinContext))
            {
                dynamic owinContext = request.Properties[OwinContext];
                if (owinContext != null)
                {

                    return owinContext.Request.RemoteIpAddress == "::1" ? GetLocalIPAddress() : owinContext.Request.RemoteIpAddress;
                }
            }

            // The result is null when neither property is present or both are null, and callers
            // get no exception.
            return null;
        }

        private static string GetLocalIPAddress()
        {
            foreach (IPAddress ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    // The first InterNetwork address in DNS order wins.
                    return ip.ToString().Trim('{', '}');
                }
            }
            // The method throws rather than returning null when the host has no IPv4 address at
            // all.
            throw new Exception("No network adapters with an IPv4 address in the system!");
        }
    }
}
