// Stand-in for the app's web service (the API under /api/v1/ that JalnevoAPI calls) and for the places
// service (autocomplete and details under /places/) that PlacesHelper calls. Listens on 127.0.0.1 only,
// on the port given by --urls (0 picks a free one; the bound address is logged as "Now listening on: ...").
using System;
using System.IO;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace JalnevoServer
{
    public static class ServerApp
    {
        public class Registration
        {
            public string firstname { get; set; }
            public string lastname { get; set; }
            public string email { get; set; }
            public string password { get; set; }
        }

        public static void Main(string[] args)
        {
            Build(args, Path.Combine(AppContext.BaseDirectory, "data")).Run();
        }

        // The Store is a singleton service: app.Services.GetRequiredService<Store>().
        public static WebApplication Build(string[] args, string dataDir)
        {
            var builder = WebApplication.CreateBuilder(args);
            int port = new Uri((builder.Configuration["urls"] ?? "http://127.0.0.1:5080").Split(';')[0]).Port;
            builder.WebHost.UseUrls("http://127.0.0.1:" + port);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
            var store = new Store(dataDir);
            builder.Services.AddSingleton(store);

            var app = builder.Build();
            var api = app.MapGroup("/api/v1");

            api.MapGet("/restaurants", (long? timestamp, int? p, int? ps) => store.Restaurants(timestamp ?? long.MinValue, false, p ?? 0, ps ?? 100));
            api.MapGet("/removed", (long? timestamp, int? p, int? ps) => store.Restaurants(timestamp ?? long.MinValue, true, p ?? 0, ps ?? 100));
            api.MapGet("/checkemail", (string email) => store.CheckEmail(email));
            api.MapGet("/user", (string email, string password) => store.Login(email, password));
            api.MapPost("/register", (Registration r, HttpRequest req) =>
                store.Register(r.firstname, r.lastname, r.email, r.password, req.Scheme + "://" + req.Host));
            api.MapGet("/news", (int? p, int? ps) => store.News(p ?? 0, ps ?? 20));
            api.MapGet("/toplist", () => store.TopLists());
            api.MapGet("/toplistitems/{n:int}", (int n) => store.TopListItems(n));
            api.MapGet("/reviews", (string tkn, int? userid) => store.Reviews(tkn, userid));
            api.MapPost("/review", (string tkn, int? userid, Store.Review rv) => store.SaveReview(tkn, userid, null, rv, false));
            api.MapPut("/review/{id:int}", (int id, string tkn, int? userid, Store.Review rv) => store.SaveReview(tkn, userid, id, rv, false));
            api.MapDelete("/review/{id:int}", (int id, string tkn, int? userid) => store.SaveReview(tkn, userid, id, null, true));
            api.MapGet("/settings", () => store.Settings());
            api.MapPost("/pushnotification", (string tkn, int? userid, Store.Device dv) => store.RegisterPush(tkn, userid, dv));

            // The link the real service would email to a new account.
            app.MapGet("/verify", (string email, string code) => store.Verify(email, code)
                ? Results.Content("<html><body><h1>Thank you</h1><p>" + WebUtility.HtmlEncode(email) + " is verified. You can now log in from the app.</p></body></html>", "text/html")
                : Results.Content("<html><body><h1>Link not valid</h1><p>This verification link is not valid.</p></body></html>", "text/html", null, 404));

            app.MapGet("/places/autocomplete/json", (string input, string location) => store.Autocomplete(input, location));
            app.MapGet("/places/details/json", (string placeid) => store.Details(placeid));

            return app;
        }
    }
}
