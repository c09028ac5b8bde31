// Stand-in for the EC2 service: it answers DescribeSecurityGroups, and no other action, with the
// groups of a JSON file in the shape that `aws ec2 describe-security-groups` prints, written as
// EC2's query-protocol XML. It listens at the URL in AWS_ENDPOINT_URL_EC2 and ignores signatures.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public static class Ec2StandIn
    {
        private static readonly XNamespace Ec2Namespace = "http://ec2.amazonaws.com/doc/2016-11-15/";

        public static void Main(string[] args)
        {
            Start(Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL_EC2"), File.ReadAllText(args[0]));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Serves the groups of <paramref name="groupsJson"/> at <paramref name="url"/> until the
        /// returned listener is stopped.
        /// </summary>
        public static HttpListener Start(string url, string groupsJson)
        {
            var response = new XElement(Ec2Namespace + "DescribeSecurityGroupsResponse",
                ToXml("securityGroupInfo", JObject.Parse(groupsJson)["SecurityGroups"]));
            var listener = new HttpListener();
            listener.Prefixes.Add(url.TrimEnd('/') + "/");
            listener.Start();
            new Thread(() => Serve(listener, response.ToString())) { IsBackground = true }.Start();
            return listener;
        }

        private static void Serve(HttpListener listener, string describeSecurityGroups)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }

                string body;
                using (var reader = new StreamReader(context.Request.InputStream))
                    body = reader.ReadToEnd() + "&" + context.Request.Url.Query.TrimStart('?');
                var action = body.Split('&').Select(Uri.UnescapeDataString).FirstOrDefault(x => x.StartsWith("Action="));

                var answer = describeSecurityGroups;
                if (action != "Action=DescribeSecurityGroups")
                {
                    context.Response.StatusCode = 400;
                    answer = new XElement("Response", new XElement("Errors", new XElement("Error",
                        new XElement("Code", "InvalidAction"),
                        new XElement("Message", $"{action} is not served by this stand-in")))).ToString();
                }

                var bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "text/xml";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Writes a JSON member as EC2 does: its name with the first letter lower-cased, and each
        /// list entry as an item element.
        /// </summary>
        private static XElement ToXml(string name, JToken token)
        {
            return new XElement(Ec2Namespace + (char.ToLowerInvariant(name[0]) + name.Substring(1)),
                token is JArray array ? array.Select(x => ToXml("item", x)) :
                token is JObject member ? member.Properties().Select(x => ToXml(x.Name, x.Value)) :
                (object)(string)token);
        }
    }
}
