using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using LanlaTor.AppShared.Classes;
using Microsoft.AspNetCore.Builder;
using PokerSquaresServer;

namespace PokerSquares.Tests
{
    /// <summary>
    /// One server stand-in for the whole run, on 127.0.0.1 with a free port; every HttpClient
    /// reaches it as its proxy, as HTTP_PROXY does for the app.
    /// </summary>
    public static class TestServer
    {
        static readonly Lazy<string> s_Address = new Lazy<string>(() =>
        {
            var app = ServerHost.Create(new[] { "--urls", "http://127.0.0.1:0" });
            app.Use(async (ctx, next) => { await s_Held; await next(); });
            app.StartAsync().GetAwaiter().GetResult();
            var address = app.Urls.First();
            HttpClient.DefaultProxy = new WebProxy(address);
            return address;
        });

        public static string Start() => s_Address.Value;

        static volatile Task s_Held = Task.CompletedTask;

        /// <summary>Runs the action while the server holds every request, so the app's request stays in flight.</summary>
        public static void Holding(Action action)
        {
            var held = new TaskCompletionSource();
            s_Held = held.Task;
            try { action(); }
            finally { held.SetResult(); }
        }

        /// <summary>Runs one event-based WebApi call and gives what Completed or Failed raised.</summary>
        public static async Task<(bool Completed, object Sender, string Route)> Call(WebApi webApi, Action<WebApi> call)
        {
            var done = new TaskCompletionSource<(bool, object, string)>();
            webApi.Completed += (s, e) => done.TrySetResult((true, s, e));
            webApi.Failed += (s, e) => done.TrySetResult((false, s, e));
            call(webApi);
            return await done.Task.WaitAsync(TimeSpan.FromSeconds(20));
        }
    }
}
