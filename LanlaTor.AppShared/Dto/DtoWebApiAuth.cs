namespace LanlaTor.AppShared.Dto
{
    /// <summary>
    /// The app's credentials for the web API, sent inside every DtoBase request.
    /// </summary>
    public class DtoWebApiAuth
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }

        public DtoWebApiAuth() { }
        public DtoWebApiAuth(string clientId, string clientSecret)
        {
            this.ClientId = clientId;
            this.ClientSecret = clientSecret;
        }
    }

    /// <summary>
    /// Base of the requests; WebApi fills Authentication when it is still null.
    /// </summary>
    public class DtoBase
    {
        public DtoWebApiAuth Authentication { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// The wrapper of an encrypted body: Data holds the encrypted JSON.
    /// </summary>
    public class DtoEncrypted
    {
        public byte[] Data { get; set; }

        public DtoEncrypted(byte[] data)
        {
            this.Data = data;
        }
    }
}
