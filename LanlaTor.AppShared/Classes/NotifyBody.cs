using System;
using System.Collections.Generic;

namespace LanlaTor.AppShared.Classes
{
    /// <summary>
    /// What a push notification carries in its additional data.
    /// </summary>
    public class NotifyBody
    {
        public NotifyBodyEnum NotifyBodyType { get; set; }
        public int? Id { get; set; }
        public string Message { get; set; }
        public string Extra { get; set; }
    }

    public class OneSignalHelper
    {
        /// <summary>
        /// Reads the keys NotifyBodyType, Id, Message and Extra; a missing or unreadable key keeps
        /// its default.
        /// </summary>
        public static NotifyBody NotifyBodyFromData(Dictionary<string, object> additionalData)
        {
            var body = new NotifyBody();
            if (additionalData == null)
                return body;
            object value;
            if (additionalData.TryGetValue("NotifyBodyType", out value) && Enum.TryParse(value?.ToString(), true, out NotifyBodyEnum type))
                body.NotifyBodyType = type;
            if (additionalData.TryGetValue("Id", out value) && int.TryParse(value?.ToString(), out int id))
                body.Id = id;
            if (additionalData.TryGetValue("Message", out value))
                body.Message = value?.ToString();
            if (additionalData.TryGetValue("Extra", out value))
                body.Extra = value?.ToString();
            return body;
        }
    }
}
