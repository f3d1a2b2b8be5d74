// Stand-in for the community server, which can't be reached from a development machine. It
// serves the shared profiles of profiles.json beside it over HTTP on 127.0.0.1, in pages, with a
// search by name. Sign-in accepts any token that is not empty: it stands in for the community
// sign-in only, and activates nothing.
//   dotnet run --project stubs/CommunityServer -- 5080
// then set url=http://127.0.0.1:5080/ in the [community] section of Settings.ini.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CommunityServer
{
    public static class Program
    {
        private const int PageSize = 3;

        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: CommunityServer PORT");
                return 2;
            }

            var profiles = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "profiles.json")))!.AsArray()
                .Select(p => p!.AsObject()).ToList();

            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"community server on http://127.0.0.1:{port}/");

            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Answer(context, profiles);
                }
                catch (Exception ex)
                {
                    Reply(context.Response, 500, new JsonObject { ["error"] = ex.Message });
                }
            }
        }

        private static void Answer(HttpListenerContext context, List<JsonObject> profiles)
        {
            var request = context.Request;
            string path = request.Url!.AbsolutePath;

            if (request.HttpMethod == "POST" && path == "/api/login")
            {
                using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
                string? token = JsonNode.Parse(reader.ReadToEnd())?["token"]?.GetValue<string>();
                Reply(context.Response, 200, new JsonObject { ["accepted"] = !string.IsNullOrWhiteSpace(token) });
                return;
            }

            string authorization = request.Headers["Authorization"] ?? "";
            if (!authorization.StartsWith("Bearer ") || string.IsNullOrWhiteSpace(authorization.Substring(7)))
            {
                Reply(context.Response, 401, new JsonObject { ["error"] = "sign in first" });
                return;
            }

            if (request.HttpMethod == "GET" && path == "/api/profiles")
            {
                if (!int.TryParse(request.QueryString["page"], out int page) || page < 0)
                {
                    Reply(context.Response, 400, new JsonObject { ["error"] = "bad page" });
                    return;
                }
                int totalPages = Math.Max(1, (profiles.Count + PageSize - 1) / PageSize);
                Reply(context.Response, 200, Page(profiles.Skip(page * PageSize).Take(PageSize), totalPages));
                return;
            }

            if (request.HttpMethod == "GET" && path == "/api/profiles/search")
            {
                string phrase = request.QueryString["q"] ?? "";
                if (phrase.Trim().Length == 0)
                {
                    Reply(context.Response, 400, new JsonObject { ["error"] = "empty phrase" });
                    return;
                }
                var found = profiles.Where(p => p["name"]!.GetValue<string>().Contains(phrase.Trim(), StringComparison.OrdinalIgnoreCase));
                Reply(context.Response, 200, Page(found, 1));
                return;
            }

            Reply(context.Response, 404, new JsonObject { ["error"] = "not found" });
        }

        private static JsonObject Page(IEnumerable<JsonObject> profiles, int totalPages)
        {
            return new JsonObject
            {
                ["totalPages"] = totalPages,
                ["profiles"] = new JsonArray(profiles.Select(p => (JsonNode)p.DeepClone()).ToArray())
            };
        }

        private static void Reply(HttpListenerResponse response, int status, JsonObject body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
