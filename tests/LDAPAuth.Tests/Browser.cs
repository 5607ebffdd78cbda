/*
 * Each method sends one request through a single HttpClient and returns a Page. The client's
 * handler shares one cookie container across calls and leaves redirects unfollowed. Get, Post and
 * PostFile each build a request and pass it to Send, which blocks on the async calls and copies
 * out the status, the Location header and the body. The sign-in helpers first load the login page
 * and then post its form, so any cookies that page sets go out with the post.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;

namespace LDAPAuth.Tests
{
    /// <summary>
    /// A browser session against the portal that scripts/start-portal.sh serves: it keeps its
    /// cookies and does not follow redirects, so a test sees where the portal sends it.
    /// </summary>
    public sealed class Browser : IDisposable
    {
        /// <summary>
        /// This is read once, when the class is first used, and falls back to a local default when
        /// the environment variable is unset.
        /// </summary>
        public static readonly string Address = Environment.GetEnvironmentVariable("PORTAL_URL") ?? "http://127.0.0.1:8080";

        private readonly HttpClient _client;

        public Browser()
        {
            // Property initializers run before the constructor body, so Cookies already holds its
            // container here and every request from this instance shares it.
            _client = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = false }) { BaseAddress = new Uri(Address) };
        }

        public CookieContainer Cookies { get; } = new CookieContainer();

        public Page Get(string path) => Send(new HttpRequestMessage(HttpMethod.Get, path));

        /// <summary>
        /// Each tuple becomes one form field, sent in the order given, and a repeated name is sent
        /// twice.
        /// </summary>
        public Page Post(string path, params (string Name, string Value)[] fields)
        {
            var form = new List<KeyValuePair<string, string>>();
            foreach ((string name, string value) in fields) form.Add(new KeyValuePair<string, string>(name, value));
            return Send(new HttpRequestMessage(HttpMethod.Post, path) { Content = new FormUrlEncodedContent(form) });
        }

        public Page PostFile(string path, string name, string fileName, byte[] content)
        {
            // The bytes go out as a single multipart part under the given field name and file
            // name.
            var form = new MultipartFormDataContent { { new ByteArrayContent(content), name, fileName } };
            return Send(new HttpRequestMessage(HttpMethod.Post, path) { Content = form });
        }

        private Page Send(HttpRequestMessage request)
        {
            // The call blocks on Result, and the response is disposed only after its body has been
            // read into the Page.
            using (HttpResponseMessage response = _client.SendAsync(request).Result)
            {
                // Location is null when the response has no Location header, and OriginalString
                // keeps a relative target as the server wrote it instead of resolving it against
                // BaseAddress.
                return new Page((int)response.StatusCode, response.Headers.Location?.OriginalString, response.Content.ReadAsStringAsync().Result);
            }
        }

        public void Dispose() => _client.Dispose();

        public sealed class Page
        {
            public Page(int status, string location, string body)
            {
                Status = status;
                Location = location;
                Body = body;
            }

            public int Status { get; }
            public string Location { get; }
            public string Body { get; }
        }

        public Page SignInAsAdmin()
        {
            // The GET comes first so cookies set by the login page are in the container before the
            // form is posted.
            Get("/AdminLogin");
            return Post("/AdminLogin", ("UserName", "admin"), ("Password", "Admin@123"));
        }

        public Page SignInAsUser(string userName, string password, int domainControllerId = 1)
        {
            Get("/Home/Login");
            // The controller id goes out as its decimal text and defaults to 1 when not given.
            return Post("/Home/Login", ("UserName", userName), ("Password", password), ("DomainControllerId", domainControllerId.ToString()));
        }
    }
}
