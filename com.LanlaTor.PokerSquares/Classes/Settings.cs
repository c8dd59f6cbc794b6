/*
 * Holds the user's preferences and credentials and stores them as one encrypted file in local
 * application data. Load decrypts the file into a Settings object, or falls back to a new default
 * instance when the file is absent or cannot be read. Save writes the whole object back with the
 * same password and salt, so both must stay unchanged for an existing file to remain readable.
 * Each instance ends up with a UniqueId string that is persisted.
 */
using System;
using System.IO;
using LanlaTor.AppShared.Classes;

namespace com.LanlaTor.PokerSquares.Classes
{
    [Serializable]
    public class Settings
    {
        /// <summary>
        /// Fixed path, evaluated once per process.
        /// </summary>
        private static string SettingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Settings.dat");

        private static string encPassword = "ENCRYPTION_PASSWORD_PLACEHOLDER";
        private static byte[] salt = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Initializes a new instance of the <see cref="Settings" /> class.
        /// </summary>
        public Settings()
        {
            Username = string.Empty;
            Password = string.Empty;
            VibrateNotification = true;
            AutoScrollToPlayerTable = true;
            RemoveCompletedGames = DateTime.MinValue;
            LastPushNotification = null;
            SoundNotification = true;
            HowToPlaceCardShown = false;
            // UniqueId is always empty at this point, so each call writes a new id to disk. This
            // includes calls from the fallbacks in Load; loading a saved file runs no constructor.
            if (string.IsNullOrWhiteSpace(UniqueId)) { UniqueId = Guid.NewGuid().ToString(); Save(); }
        }

        public string Username { get; set; }
        public string Password { get; set; }
        public bool VibrateNotification { get; set; }
        public bool AutoScrollToPlayerTable { get; set; }
        public bool SoundNotification { get; set; }
        public DateTime RemoveCompletedGames { get; set; }
        public DateTime? LastPushNotification { get; set; }
        public bool HowToPlaceCardShown { get; set; }
        public string UniqueId { get; set; }

        /// <summary>
        /// Loads this instance.
        /// </summary>
        /// <returns>Settings.</returns>
        public static Settings Load()
        {
            try
            {
                if (!File.Exists(SettingsFile))
                {
                    // The constructor saves, so this also creates the file on first run.
                    return new Settings();
                }
                var encryption = new Encryption(encPassword, salt);
                byte[] settingObj = File.ReadAllBytes(SettingsFile);
                var settings = encryption.DecryptTo<Settings>(settingObj);

                // A decrypted file with no UniqueId gets one, and the file is rewritten at once.
                if (string.IsNullOrWhiteSpace(settings.UniqueId)) { settings.UniqueId = Guid.NewGuid().ToString(); settings.Save(); }

                return settings;
            }
            catch (Exception)
            {
                // Any read or decrypt failure yields defaults, and the constructor's Save replaces
                // the unreadable file with them.
                return new Settings();
            }
        }

        /// <summary>
        /// Saves this instance.
        /// </summary>
        public void Save()
        {
            try
            {
                if (File.Exists(SettingsFile))
                {
                    // The old file is removed before writing; if encryption or writing then fails,
                    // the file is gone.
                    File.Delete(SettingsFile);
                }
                var encryption = new Encryption(encPassword, salt);
                byte[] obj = encryption.EncryptObj(this);
                File.WriteAllBytes(SettingsFile, obj);
            }
            catch (Exception)
            {
            }
        }
    }
}
