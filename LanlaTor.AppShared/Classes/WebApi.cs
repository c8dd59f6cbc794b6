/*
 * Wraps one HttpClient bound to a base address to send JSON GET and POST requests, optionally with
 * the payload encrypted and wrapped in a DtoEncrypted envelope. GetUrl joins each route to the
 * base address. The void methods report outcomes only through the Completed and Failed events,
 * while the Task methods return the deserialized reply or a success flag and store the response's
 * ReasonPhrase. Every method shares one pending-request flag: starting a request while it is set
 * first cancels all outstanding requests on the client. When WebApiAuth is set, every POST method
 * except the two PostDataAsync overloads copies it into DtoBase payloads whose Authentication is
 * empty.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Net.Http;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.Text;
using LanlaTor.AppShared.Dto;
using LanlaTor.AppShared.Classes;

namespace LanlaTor.AppShared.Classes
{
    public class WebApi : IDisposable
    {
        /// <summary>
        /// Every request of this instance goes through this one client; Dispose disposes it and
        /// sets it to null, so the instance cannot send after that.
        /// </summary>
        HttpClient m_HttpClient;
        /// <summary>
        /// Prefix for every request URL; GetUrl strips one trailing slash from it before appending
        /// the route.
        /// </summary>
        private string m_baseAddress;
        /// <summary>
        /// Only the constructors taking a password and salt set this; while it is null the
        /// encrypted POST methods throw "Encryption not set!".
        /// </summary>
        private Encryption m_Enc;
        /// <summary>
        /// When not null, the POST methods other than PostDataAsync copy this into a DtoBase
        /// payload whose Authentication is null, and they keep an Authentication the caller already
        /// set.
        /// </summary>
        public DtoWebApiAuth WebApiAuth { get; set; }
        /// <summary>
        /// Used to deserialize responses; request bodies are serialized with only an
        /// IsoDateTimeConverter, except the inner payload of the bool PostDataEncAsync, which uses
        /// these settings.
        /// </summary>
        public JsonSerializerSettings JsonSerializerSettings { get; set; } = new JsonSerializerSettings();

        /// <summary>
        /// The void methods raise this on success, passing the deserialized reply as the sender and
        /// the route as the argument, so handlers must cast the sender to the expected type.
        /// </summary>
        public event EventHandler<string> Completed;
        /// <summary>
        /// The sender is the HTTP reason phrase or the exception message, and the argument is the
        /// route of the failed call.
        /// </summary>
        public event EventHandler<string> Failed;

        /// <summary>
        /// Gives a client with no handler, no authorization header and no encryption, so the
        /// encrypted methods cannot be used.
        /// </summary>
        public WebApi(string baseAddress)
        {
            m_baseAddress = baseAddress;
            m_HttpClient = new HttpClient();
            this.JsonSerializerSettings.Converters.Add(new Newtonsoft.Json.Converters.IsoDateTimeConverter());
        }

        /// <summary>
        /// The client takes ownership of the handler, so disposing this instance also disposes the
        /// handler; a non-null authorization becomes a default header sent with every request.
        /// </summary>
        public WebApi(string baseAddress, HttpMessageHandler handler, AuthenticationHeaderValue authorization = null)
        {
            m_baseAddress = baseAddress;
            m_HttpClient = new HttpClient(handler);
            if (authorization != null)
            {
                m_HttpClient.DefaultRequestHeaders.Authorization = authorization;
            }
            this.JsonSerializerSettings.Converters.Add(new Newtonsoft.Json.Converters.IsoDateTimeConverter());
        }

        /// <summary>
        /// Builds an Encryption from the password and salt so the encrypted methods work; the
        /// authorization, if given, is sent as a header on every request.
        /// </summary>
        public WebApi(string baseAddress, string password, byte[] salt, AuthenticationHeaderValue authorization = null)
        {
            m_baseAddress = baseAddress;
            m_HttpClient = new HttpClient();
            m_Enc = new Encryption(password, salt);
            if (authorization != null)
            {
                m_HttpClient.DefaultRequestHeaders.Authorization = authorization;
            }
            this.JsonSerializerSettings.Converters.Add(new Newtonsoft.Json.Converters.IsoDateTimeConverter());
        }

        /// <summary>
        /// The client owns and later disposes the given handler; no authorization header is set.
        /// </summary>
        public WebApi(string baseAddress, string password, byte[] salt, HttpMessageHandler handler)
        {
            m_baseAddress = baseAddress;
            m_HttpClient = new HttpClient(handler);
            m_Enc = new Encryption(password, salt);
            this.JsonSerializerSettings.Converters.Add(new Newtonsoft.Json.Converters.IsoDateTimeConverter());
        }

        /// <summary>
        /// Credentials travel inside DtoBase payloads through WebApiAuth rather than as an HTTP
        /// header.
        /// </summary>
        public WebApi(string baseAddress, string password, byte[] salt, DtoWebApiAuth webApiAuth)
        {
            m_baseAddress = baseAddress;
            WebApiAuth = webApiAuth;
            m_HttpClient = new HttpClient();
            m_Enc = new Encryption(password, salt);
            this.JsonSerializerSettings.Converters.Add(new Newtonsoft.Json.Converters.IsoDateTimeConverter());
        }

        public WebApi(string baseAddress, string password, byte[] salt, DtoWebApiAuth webApiAuth, HttpMessageHandler handler)
        {
            m_baseAddress = baseAddress;
            WebApiAuth = webApiAuth;
            m_HttpClient = new HttpClient(handler);
            m_Enc = new Encryption(password, salt);
            this.JsonSerializerSettings.Converters.Add(new Newtonsoft.Json.Converters.IsoDateTimeConverter());
        }

        /// <summary>
        /// Every request method of the instance shares this flag: it is set before a request is
        /// sent and cleared once a response arrives, and a new request that finds it set first
        /// cancels all outstanding requests on the client.
        /// </summary>
        bool hasPendingRequest = false;
        /// <summary>
        /// Local time at which the latest request started; it stays DateTime.MinValue until the
        /// first one.
        /// </summary>
        DateTime lastRequest = DateTime.MinValue;

        public bool IsRunning
        {
            get
            {
                return hasPendingRequest;
            }
        }

        public DateTime LastRequest
        {
            get
            {
                return lastRequest;
            }
        }

        /// <summary>
        /// Cancels every in-flight request on the client, but only while the pending flag is set,
        /// and ignores any exception from cancelling. Cancelled void calls report through Failed,
        /// and cancelled Task calls fault for their awaiter.
        /// </summary>
        public void CancelPendingRequests()
        {
            try
            {
                if (IsRunning)
                {
                    this.m_HttpClient.CancelPendingRequests();
                }
            }
            catch { }

        }


        /// <summary>
        /// Base64-encodes the ASCII bytes of "username:password"; for "u" and "p" the text "u:p"
        /// becomes "dTpw". Characters outside ASCII turn into question marks before encoding.
        /// </summary>
        public static AuthenticationHeaderValue CreateBasicAuthHeader(string username, string password)
        {
            return new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(username + ":" + password)));
        }

        internal virtual string GetUrl(string route)
        {
            string path = m_baseAddress;
            if (path.EndsWith("/"))
                path = path.Remove(path.Length - 1);
            if (!route.StartsWith("/"))
                path = path + "/";
            path = path + route;
            path = Uri.EscapeUriString(path);
            return path;
        }

        /// <summary>
        /// Fire-and-forget GET: the caller gets no task, so the reply arrives only through
        /// Completed, and HTTP errors or exceptions only through Failed.
        /// </summary>
        public async void GetData<T>(string route)
        {
            try
            {
                // A second request started while one is pending cancels the first; that earlier
                // call then reaches its catch block and raises Failed with the cancellation
                // message.
                if (hasPendingRequest)
                {
                    try
                    {
                        this.m_HttpClient.CancelPendingRequests();
                    }
                    catch { }
                }
                hasPendingRequest = true;
                this.lastRequest = DateTime.Now;
                HttpResponseMessage response = await m_HttpClient.GetAsync(GetUrl(route));
                if (response.IsSuccessStatusCode)
                {
                    hasPendingRequest = false;
                    // A body that does not parse as T throws here, and the catch below reports it
                    // through Failed.
                    T reply = JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync(), JsonSerializerSettings);
                    if (Completed != null) Completed.Invoke(reply, route);
                }
                else
                {
                    hasPendingRequest = false;
                    if (Failed != null) Failed.Invoke(response.ReasonPhrase, route);
                }
            }
            catch (Exception ex)
            {
                if (Failed != null) Failed.Invoke(ex.Message, route);
            }
        }
        /// <summary>
        /// Works like GetData but POSTs obj as indented JSON, and the reply and errors arrive
        /// through the same events. A null obj throws at GetType and is reported through Failed.
        /// </summary>
        public async void PostData<T>(string route, object obj)
        {
            try
            {
                if (this.WebApiAuth != null)
                {
                    // Matches DtoBase itself or any subclass; any other payload type is sent
                    // unchanged.
                    if (obj.GetType().Equals(typeof(DtoBase)) || obj.GetType().GetTypeInfo().IsSubclassOf(typeof(DtoBase)))
                    {
                        DtoBase dto = (DtoBase)obj;
                        if (dto != null && dto.Authentication == null)
                            dto.Authentication = this.WebApiAuth;
                    }
                }
                // The body is built before the pending check, so a serialization error is reported
                // without cancelling any request already in flight.
                StringContent contentPost = new StringContent(JsonConvert.SerializeObject(obj, Formatting.Indented, new Newtonsoft.Json.Converters.IsoDateTimeConverter()), Encoding.UTF8, "application/json");
                if (hasPendingRequest)
                {
                    try
                    {
                        m_HttpClient.CancelPendingRequests();
                    }
                    catch { }
                }
                hasPendingRequest = true;
                this.lastRequest = DateTime.Now;
                HttpResponseMessage response = await m_HttpClient.PostAsync(GetUrl(route), contentPost);

                if (response.IsSuccessStatusCode)
                {
                    hasPendingRequest = false;
                    T reply = JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync(), JsonSerializerSettings);
                    if (Completed != null) Completed.Invoke(reply, route);
                }
                else
                {
                    hasPendingRequest = false;
                    if (Failed != null) Failed.Invoke(response.ReasonPhrase, route);
                }
            }
            catch (Exception ex)
            {
                if (Failed != null) Failed.Invoke(ex.Message, route);
            }
        }
        /// <summary>
        /// Encrypted round trip: the payload's JSON is encrypted, wrapped in a DtoEncrypted and
        /// sent as JSON, and the response must be a DtoEncrypted whose Data decrypts to UTF-8 JSON
        /// for T. The missing-encryption exception is thrown and caught in this method, so it
        /// arrives through Failed.
        /// </summary>
        public async void PostDataEncrypted<T>(string route, object obj)
        {
            try
            {
                if (m_Enc == null)
                    throw new Exception("Encryption not set!");
                if (this.WebApiAuth != null)
                {
                    if (obj.GetType().Equals(typeof(DtoBase)) || obj.GetType().GetTypeInfo().IsSubclassOf(typeof(DtoBase)))
                    {
                        DtoBase dto = (DtoBase)obj;
                        if (dto != null && dto.Authentication == null)
                            dto.Authentication = this.WebApiAuth;
                    }
                }

                string json = JsonConvert.SerializeObject(obj, Formatting.Indented, new Newtonsoft.Json.Converters.IsoDateTimeConverter());
                // The envelope is serialized a second time, so the body is JSON holding the
                // encrypted form of the payload's JSON.
                StringContent contentPost = new StringContent(JsonConvert.SerializeObject(new DtoEncrypted(m_Enc.Encrypt(json)), Formatting.Indented, new Newtonsoft.Json.Converters.IsoDateTimeConverter()), Encoding.UTF8, "application/json");
                if (hasPendingRequest)
                {
                    try
                    {
                        m_HttpClient.CancelPendingRequests();
                    }
                    catch { }
                }
                hasPendingRequest = true;
                this.lastRequest = DateTime.Now;
                HttpResponseMessage response = await m_HttpClient.PostAsync(GetUrl(route), contentPost);
                if (response.IsSuccessStatusCode)
                {
                    hasPendingRequest = false;
                    // Decoding takes two steps: the body's UTF-8 JSON becomes the envelope, then
                    // the decrypted Data bytes, read as UTF-8 JSON, become T. If the body
                    // deserializes to null, reading Data throws and is reported through Failed.
                    byte[] bytes = await response.Content.ReadAsByteArrayAsync();
                    DtoEncrypted encrypted = JsonConvert.DeserializeObject<DtoEncrypted>(Encoding.UTF8.GetString(bytes), JsonSerializerSettings);
                    T reply = JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(m_Enc.Decrypt(encrypted.Data)), JsonSerializerSettings);
                    if (Completed != null) Completed.Invoke(reply, route);
                }
                else
                {
                    hasPendingRequest = false;
                    if (Failed != null) Failed.Invoke(response.ReasonPhrase, route);
                }
            }
            catch (Exception ex)
            {
                if (Failed != null) Failed.Invoke(ex.Message, route);
            }
        }
        /// <summary>
        /// Sends an encrypted payload and ignores the response: the status code is not checked and
        /// Completed is never raised, so Failed fires only on exceptions such as missing encryption
        /// or a cancelled request.
        /// </summary>
        public async void PostDataEncrypted(string route, object obj)
        {
            try
            {
                if (m_Enc == null)
                    throw new Exception("Encryption not set!");
                if (this.WebApiAuth != null)
                {
                    if (obj.GetType().Equals(typeof(DtoBase)) || obj.GetType().GetTypeInfo().IsSubclassOf(typeof(DtoBase)))
                    {
                        DtoBase dto = (DtoBase)obj;
                        if (dto != null && dto.Authentication == null)
                            dto.Authentication = this.WebApiAuth;
                    }
                }

                string json = JsonConvert.SerializeObject(obj, Formatting.Indented, new Newtonsoft.Json.Converters.IsoDateTimeConverter());
                StringContent contentPost = new StringContent(JsonConvert.SerializeObject(new DtoEncrypted(m_Enc.Encrypt(json)), Formatting.Indented, new Newtonsoft.Json.Converters.IsoDateTimeConverter()), Encoding.UTF8, "application/json");
                if (hasPendingRequest)
                {
                    try
                    {
                        m_HttpClient.CancelPendingRequests();
                    }
                    catch { }
                }
                hasPendingRequest = true;
                this.lastRequest = DateTime.Now;
                await m_HttpClient.PostAsync(GetUrl(route), contentPost);
                hasPendingRequest = false;
            }
            catch (Exception ex)
            {
                if (Failed != null) Failed.Invoke(ex.Message, route);
            }
        }

        /// <summary>
        /// Awaitable GET: returns the deserialized body on a success status and default(T)
        /// otherwise (null for classes, 0 for int). Network, cancellation and JSON exceptions go to
        /// the awaiter instead of raising Failed.
        /// </summary>
        public async Task<T> GetDataAsync<T>(string route)
        {
            if (hasPendingRequest)
            {
                try
                {
                    this.m_HttpClient.CancelPendingRequests();
                }
                catch { }
            }
            hasPendingRequest = true;
            this.lastRequest = DateTime.Now;
            HttpResponseMessage response = await m_HttpClient.GetAsync(GetUrl(route));
            // Stored before the status check, so a caller that got default(T) can read why.
            ReasonPhrase = response.ReasonPhrase;
            hasPendingRequest = false;
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync(), JsonSerializerSettings);
            }

            return default(T);
        }

        /// <summary>
        /// Sends a GET only for its status: it returns true for a 2xx response and never reads the
        /// body.
        /// </summary>
        public async Task<bool> ExecuteAsync(string route)
        {
            if (hasPendingRequest)
            {
                try
                {
                    this.m_HttpClient.CancelPendingRequests();
                }
                catch { }
            }
            hasPendingRequest = true;
            this.lastRequest = DateTime.Now;
            HttpResponseMessage response = await m_HttpClient.GetAsync(GetUrl(route));
            ReasonPhrase = response.ReasonPhrase;
            hasPendingRequest = false;
            return response.IsSuccessStatusCode;
        }

        /// <summary>
        /// POSTs obj as JSON without attaching WebApiAuth; returns the deserialized reply on a
        /// success status and default(T) otherwise.
        /// </summary>
        public async Task<T> PostDataAsync<T>(string route, object obj)
        {
            StringContent contentPost = new StringContent(JsonConvert.SerializeObject(obj, Formatting.Indented, new Newtonsoft.Json.Converters.IsoDateTimeConverter()), Encoding.UTF8, "application/json");
            if (hasPendingRequest)
            {
                try
                {
                    this.m_HttpClient.CancelPendingRequests();
                }
                catch { }
            }
            hasPendingRequest = true;
            this.lastRequest = DateTime.Now;
            HttpResponseMessage response = await m_HttpClient.PostAsync(GetUrl(route), contentPost);
            ReasonPhrase = response.ReasonPhrase;
            hasPendingRequest = false;
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync(), JsonSerializerSettings);
            }

            return default(T);
        }

        /// <summary>
        /// Awaitable form of PostDataEncrypted&lt;T&gt;: a non-success status returns default(T),
        /// while missing encryption, a failed send or an undecodable response faults the returned
        /// task instead of raising Failed.
        /// </summary>
        public async Task<T> PostDataEncAsync<T>(string route, object obj)
        {
            // Because this is thrown inside an async method, the caller sees it when awaiting the
            // task, not at the call itself.
            if (m_Enc == null)
                throw new Exception("Encryption not set!");

            if (this.WebApiAuth != null)
            {
                if (obj.GetType().Equals(typeof(DtoBase)) || obj.GetType().GetTypeInfo().IsSubclassOf(typeof(DtoBase)))
                {
                    DtoBase dto = (DtoBase)obj;
                    if (dto != null && dto.Authentication == null)
                        dto.Authentication = this.WebApiAuth;
                }
            }
            string json = JsonConvert.SerializeObject(obj, Formatting.Indented, new Newtonsoft.Json.Converters.IsoDateTimeConverter());
            StringContent contentPost = new StringContent(JsonConvert.SerializeObject(new DtoEncrypted(m_Enc.Encrypt(json)), Formatting.Indented, new Newtonsoft.Json.Converters.IsoDateTimeConverter()), Encoding.UTF8, "application/json");
            if (hasPendingRequest)
            {
                try
                {
                    m_HttpClient.CancelPendingRequests();
                }
                catch { }
            }
            hasPendingRequest = true;
            this.lastRequest = DateTime.Now;
            HttpResponseMessage response = await m_HttpClient.PostAsync(GetUrl(route), contentPost);
            ReasonPhrase = response.ReasonPhrase;
            hasPendingRequest = false;
            if (response.IsSuccessStatusCode)
            {
                byte[] bytes = await response.Content.ReadAsByteArrayAsync();
                DtoEncrypted encrypted = JsonConvert.DeserializeObject<DtoEncrypted>(Encoding.UTF8.GetString(bytes), JsonSerializerSettings);
                return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(this.m_Enc.Decrypt(encrypted.Data)), JsonSerializerSettings);
            }

            return default(T);
        }

        /// <summary>
        /// Encrypted POST that returns only whether the status was a success; the response body is
        /// never read.
        /// </summary>
        public async Task<bool> PostDataEncAsync(string route, object obj)
        {
            if (m_Enc == null)
                throw new Exception("Encryption not set!");
            if (this.WebApiAuth != null)
            {
                if (obj.GetType().Equals(typeof(DtoBase)) || obj.GetType().GetTypeInfo().IsSubclassOf(typeof(DtoBase)))
                {
                    DtoBase dto = (DtoBase)obj;
                    if (dto != null && dto.Authentication == null)
                        dto.Authentication = this.WebApiAuth;
                }
            }
            // Here the inner payload uses JsonSerializerSettings, so converters added to those
            // settings apply to it, while the envelope still gets only an IsoDateTimeConverter.
            string json = JsonConvert.SerializeObject(obj, Formatting.Indented, JsonSerializerSettings);
            StringContent contentPost = new StringContent(JsonConvert.SerializeObject(new DtoEncrypted(m_Enc.Encrypt(json)), Formatting.Indented, new Newtonsoft.Json.Converters.IsoDateTimeConverter()), Encoding.UTF8, "application/json");
            if (hasPendingRequest)
            {
                try
                {
                    m_HttpClient.CancelPendingRequests();
                }
                catch { }
            }
            hasPendingRequest = true;
            this.lastRequest = DateTime.Now;
            HttpResponseMessage response = await m_HttpClient.PostAsync(GetUrl(route), contentPost);
            ReasonPhrase = response.ReasonPhrase;
            hasPendingRequest = false;
            return response.IsSuccessStatusCode;
        }

        /// <summary>
        /// Plain JSON POST that returns only the success flag; like PostDataAsync&lt;T&gt;, it does
        /// not attach WebApiAuth.
        /// </summary>
        public async Task<bool> PostDataAsync(string route, object obj)
        {
            StringContent contentPost = new StringContent(JsonConvert.SerializeObject(obj, Formatting.Indented, new Newtonsoft.Json.Converters.IsoDateTimeConverter()), Encoding.UTF8, "application/json");
            if (hasPendingRequest)
            {
                try
                {
                    this.m_HttpClient.CancelPendingRequests();
                }
                catch { }
            }
            hasPendingRequest = true;
            this.lastRequest = DateTime.Now;
            HttpResponseMessage response = await m_HttpClient.PostAsync(GetUrl(route), contentPost);
            ReasonPhrase = response.ReasonPhrase;
            hasPendingRequest = false;
            return response.IsSuccessStatusCode;
        }

        /// <summary>
        /// The Task-returning methods set this after each response; the void methods leave it
        /// unchanged.
        /// </summary>
        public string ReasonPhrase { get; set; }


        /// <summary>
        /// Cancels outstanding requests, then disposes the client and any handler it owns;
        /// afterwards the client field is null, so the instance cannot be used again.
        /// </summary>
        public void Dispose()
        {
            this.CancelPendingRequests();
            this.m_HttpClient.Dispose();
            this.m_HttpClient = null;
        }
    }

}
