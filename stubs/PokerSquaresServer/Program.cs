// Stand-in for the game's web API server (Globals.BaseAddress) and WebEventLog's event log: plain,
// in memory, reached through HTTP_PROXY. Every POST under /PokerSquares/ carries DtoEncrypted JSON
// encrypted with the app's placeholder password and salt (Globals.cs); replies are wrapped the same way.
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using LanlaTor.AppShared.Classes;
using LanlaTor.AppShared.Dto;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PokerSquaresServer
{
    public static class ServerHost
    {
        /// <summary>The app's placeholder password and salt, as in Globals.cs.</summary>
        public const string WebApiPassword = "YOUR_WEBAPI_PASSWORD";
        public static readonly byte[] Salt = new byte[32];

        public static void Main(string[] args)
        {
            Create(args).Run();
        }

        /// <summary>Builds the server; `--urls http://127.0.0.1:PORT` says where it listens.</summary>
        public static WebApplication Create(string[] args, GameStore store = null)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.ClearProviders();
            var app = builder.Build();
            store = store ?? new GameStore();
            var enc = new Encryption(WebApiPassword, Salt);

            app.MapGet("/PokerSquares/CheckConnection", () => Results.Text(JsonConvert.SerializeObject("Ok!"), "application/json"));
            app.MapGet("/UserImages/{id:int}.png", (int id) =>
            {
                var data = store.UserImage(id);
                return data == null ? Results.NotFound() : Results.Bytes(data, "image/png");
            });
            app.MapPost("/PokerSquares/{route}", async (string route, HttpContext ctx) =>
            {
                var wrapped = JsonConvert.DeserializeObject<DtoEncrypted>(await ReadBody(ctx), new IsoDateTimeConverter());
                var json = Encoding.UTF8.GetString(enc.Decrypt(wrapped.Data));
                var reply = store.Handle(route, json);
                if (reply == null)
                    return Results.NotFound();
                var replyJson = JsonConvert.SerializeObject(reply, new IsoDateTimeConverter());
                return Results.Text(JsonConvert.SerializeObject(new DtoEncrypted(enc.Encrypt(replyJson))), "application/json");
            });
            app.MapPost("/EventLog/Log", async (HttpContext ctx) =>
            {
                var entry = JsonConvert.DeserializeObject<DtoEventLog>(await ReadBody(ctx));
                Console.Error.WriteLine($"EventLog: {entry.Source} {entry.Name}: {entry.Message} {entry.Extra}");
                return Results.Ok();
            });
            return app;
        }

        static async Task<string> ReadBody(HttpContext ctx)
        {
            using (var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8))
                return await reader.ReadToEndAsync();
        }
    }
}
