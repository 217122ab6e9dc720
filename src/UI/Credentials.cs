/*
 * Keeps a username and password as JSON in credentials.json, inside a RemoSharp folder under the
 * user's application-data directory. A password other than the placeholder is encrypted during
 * serialization and decrypted during deserialization through Utilities, so a Credentials instance
 * in memory holds plain text. Reading when no file exists writes and returns the placeholder
 * defaults. Content that fails to parse also yields defaults.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace RemoSharpRhino.UI
{
    public class Credentials
    {
        public string Username { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// Placeholder values. A password equal to "password", ignoring case, is never encrypted or
        /// decrypted.
        /// </summary>
        public Credentials()
        {
            this.Username = "Email";
            this.Password = "Password";
        }

        public Credentials(string username, string password)
        {
            this.Username = username;
            this.Password = password;
        }

        // Single place where credential file path is resolved.
        private static string CredentialsSavedPath()
        {
            // Creating the folder on every call lets callers open the file path directly.
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var rootDir      = Path.Combine(localAppData, "RemoSharp");
            Directory.CreateDirectory(rootDir);
            return Path.Combine(rootDir, "credentials.json");
        }

        public string WriteToFile()
        {
            string targetPath = CredentialsSavedPath();
            // An existing file is read and decrypted through DeserializeFromJson, then overwritten
            // with this instance's values, re-encrypted by SerializeToJson.
            if (File.Exists(targetPath))
            {
                Credentials oldCreds = null;
                using (StreamReader sr = new StreamReader(targetPath))
                {
                    oldCreds = DeserializeFromJson(sr.ReadToEnd());
                }

                using (StreamWriter sw = new StreamWriter(targetPath))
                {
                    oldCreds.Username = Username;
                    oldCreds.Password = Password;
                    sw.Write(oldCreds.SerializeToJson());
                }
            }
            else
            {
                bool exists = Directory.Exists(targetPath);

                if (exists)
                {
                    using (StreamWriter sw = new StreamWriter(targetPath))
                    {
                        sw.Write(this.SerializeToJson());
                    }
                }
                else
                {
                    string directoryName = Path.GetDirectoryName(targetPath);
                    Directory.CreateDirectory(directoryName);

                    using (StreamWriter sw = new StreamWriter(targetPath))
                    {
                        sw.Write(this.SerializeToJson());
                    }
                }
            }
            return targetPath;
        }

        public string SerializeToJson()
        {
            string password = this.Password;
            // Any value other than the placeholder is encrypted before serializing. The encrypted
            // value goes only into the output, so the instance keeps its plain password.
            if (!this.Password.ToLower().Equals("password"))
                password = Utilities.EncryptPassword(password);

            return JsonConvert.SerializeObject(new Credentials(this.Username, password));
        }

        public static Credentials DeserializeFromJson(string json)
        {
            try
            {
                if (String.IsNullOrEmpty(json))
                    return new Credentials();

                Credentials creds = JsonConvert.DeserializeObject<Credentials>(json);
                // The placeholder check ignores case, so a stored "PASSWORD" is returned as is
                // without decryption.
                if (!creds.Password.ToLower().Equals("password"))
                    creds.Password = Utilities.DecryptPassword(creds.Password);
                return creds;
            }
            catch
            {
                // Any failure falls back to the placeholder defaults. This includes a decryption
                // error, or JSON "null", whose null result throws when Password is read.
                return new Credentials();
            }
        }

        public static Credentials ReadFromFile()
        {
            string targetPath = CredentialsSavedPath();
            // A missing file is created with the defaults, so later reads find a file.
            if (File.Exists(targetPath))
            {
                using (StreamReader sr = new StreamReader(targetPath))
                {
                    return DeserializeFromJson(sr.ReadToEnd());
                }
            }
            else
            {
                Credentials defaultCredentials = new Credentials();
                defaultCredentials.WriteToFile();
                return defaultCredentials;
            }
        }
    }
}
