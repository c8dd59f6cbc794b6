/*
 * Collects static helpers for decoding UTF-8 bytes, async delays and a character-based email
 * check. It also wraps App Center Analytics for events and App Center Crashes for errors. The
 * wrappers turn "key:value" strings into property dictionaries and swallow every exception, so
 * telemetry failures never reach the caller.
 */
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace com.LanlaTor.PokerSquares.Shared.Classes
{
    public static class SharedHelper
    {
        #region Text conversion
        public static string GetString(byte[] bytes)
        { return Encoding.UTF8.GetString(bytes, 0, bytes.Length); }
        #endregion

        #region Async Helpers
        public static async Task Sleep(int ms)
        {
            await Task.Delay(ms);
        }
        #endregion

        public static bool ValidateEmailAddress(string emailaddress)
        {
            if ((emailaddress.Contains("!")) ||
                 (emailaddress.Contains("#")) || (emailaddress.Contains("*")) ||
                 (emailaddress.Contains("\\")) || (emailaddress.Contains("/")) ||
                 (emailaddress.Contains("?")))
            {
                return false;
            }
            if ((emailaddress.Contains("(")) || (emailaddress.Contains(")")) ||
                (emailaddress.Contains("&")) || (emailaddress.Contains("%")) ||
                (emailaddress.Contains("+")))
            {
                return false;
            }
            if ((emailaddress.Contains("=")) || (emailaddress.Contains("$")) ||
                (emailaddress.Contains(";")) || (emailaddress.Contains("<")) ||
                (emailaddress.Contains(">")))
            {
                return false;
            }
            if ((emailaddress.Contains("|")) || (!emailaddress.Contains("@")))
            {
                return false;
            }

            var eParts = emailaddress.Split(new char[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
            if (eParts.Length != 2)
                return false;
            if (eParts[0].Length < 1)
                return false;

            var dParts = eParts[1].Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (dParts.Length < 2)
                return false;

            if (dParts[dParts.Length - 1].Length < 2)
                return false;

            return true;



        }
        #region Analytics
        public static void TrackEvent(string name, params string[] extras)
        {
            try
            {
                Dictionary<string, string> props = null;
                if ((extras != null) && (extras.Length > 0))
                {
                    var extrasnr = 1;
                    props = new Dictionary<string, string>();
                    foreach (var key in extras)
                    {
                        var k = key.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                        if (k.Length == 2)
                            props.Add(k[0], k[1]);
                        else
                            props.Add($"Extra{extrasnr++}", key);
                    }
                }
                SharedHelper.TrackEvent(name, props);
            }
            catch { }

        }

        /// <summary>
        /// A null or empty dictionary sends the event by name alone; properties are passed only
        /// when there is at least one entry.
        /// </summary>
        public static void TrackEvent(string name, Dictionary<string, string> properties = null)
        {
            try
            {
                if (properties == null) properties = new Dictionary<string, string>();
                if (properties.Any())
                {
                    Analytics.TrackEvent(name, properties);
                }
                else
                {
                    Analytics.TrackEvent(name);
                }
            }
            catch { }
        }

        /// <summary>
        /// Wraps the message in a new Exception that is never thrown, so the report carries no
        /// stack trace.
        /// </summary>
        public static void TrackException(string strEx, params string[] extras)
        {
            try
            {
                TrackException(new Exception(strEx), extras);
            }
            catch { }
        }
        /// <summary>
        /// Parses extras like the TrackEvent overload but guards against duplicates. A pair whose
        /// key is already present falls to the Extra branch, and if that Extra key also exists the
        /// entry is dropped without advancing the counter.
        /// </summary>
        public static void TrackException(Exception ex, params string[] extras)
        {
            try
            {
                Dictionary<string, string> props = new Dictionary<string, string>();
                if ((extras != null) && (extras.Length > 0))
                {
                    var extrasnr = 1;
                    foreach (var key in extras)
                    {
                        var k = key.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                        if (k.Length == 2 && !props.ContainsKey(k[0]))
                            props.Add(k[0], k[1]);      // k[0], k[1], is key,data
                        else if (!props.ContainsKey($"Extra{extrasnr}"))
                            props.Add($"Extra{extrasnr++}", key);   // o valor nao veio em par key:value, mete chave sequencial
                    }
                }
                // props is a Dictionary, so this call resolves to the extension overload below,
                // not back to this method.
                TrackException(ex, props);
            }
            catch { }
        }
        /// <summary>
        /// Passes properties through as given, null included, whereas the extension overload
        /// substitutes an empty dictionary.
        /// </summary>
        public static void TrackException(string strEx, Dictionary<string, string> properties = null)
        {
            try
            {
                Crashes.TrackError(new Exception(strEx), properties);
            }
            catch { }
        }

        /// <summary>
        /// Declared as an extension, so it can be called as ex.TrackException() on any exception.
        /// </summary>
        public static void TrackException(this Exception ex, Dictionary<string, string> properties = null)
        {
            try
            {
                if (properties == null) properties = new Dictionary<string, string>();
                Crashes.TrackError(ex, properties);
            }
            catch { }
        }
        #endregion
    }
}
