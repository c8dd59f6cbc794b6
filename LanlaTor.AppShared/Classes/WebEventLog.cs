/*
 * Sends one log record (source, name, message and optional extra text) as a JSON POST to a fixed
 * event-log endpoint and returns the outcome as text instead of throwing.
 */
using System;
using System.Threading.Tasks;
using System.Diagnostics;

namespace LanlaTor.AppShared.Classes
{
    public class WebEventLog
    {
        /// <summary>
        /// Returns "Ok" for a success status, "Failed" for any other status, and the exception
        /// message when sending throws; each call creates and disposes its own WebApi.
        /// </summary>
        public static async Task<string> LogAsync(string source, string name, string message, string extra = null)
        {
            try
            {
                DtoEventLog eventLog = new DtoEventLog()
                {
                    Source = source,
                    Name = name,
                    Message = message,
                    Extra = extra
                };
                using (WebApi webapi = new WebApi("http://webapi.eventlog.example/EventLog/"))
                {
                    if(await webapi.PostDataAsync("Log", eventLog))
                        return "Ok";
                    else
                        return "Failed";
                }


            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }

    /// <summary>
    /// Plain payload whose four properties are serialized by name; an omitted Extra is sent as JSON
    /// null.
    /// </summary>
    public class DtoEventLog
    {
        public string Source { get; set; }
        public string Name { get; set; }
        public string Message { get; set; }
        public string Extra { get; set; }
    }
}
