/*
 * Collects static helpers for logging, Grasshopper canvas refreshes, password encryption and icon
 * loading. The two password methods share one AES-256 key, hashed once from a fixed string when
 * the class is first used. They exchange Base64 text that holds a 16-byte random IV followed by
 * the ciphertext, so each EncryptPassword output is exactly what DecryptPassword reads.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Drawing;
using System.Linq;
using Rhino;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace RemoSharpRhino
{
    public class Utilities
    {
        // The plain string key

        private static readonly string encryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";

        // We hash the string into a proper 32-byte key at runtime
        private static readonly byte[] AesKey = GetHashedKey();

        // AES requires a 16-byte IV
        private const int IvSize = 16;

        /// <summary>
        /// Calls ToString, so a null message throws.
        /// </summary>
        public static void Log(object message)
        {
            RhinoApp.WriteLine(message.ToString());
        }

        public static string GetAssemblyVersion()
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

            return $"{v}";
        }

        /// <summary>
        /// Neither step leaves objects behind: merging an empty document adds nothing, and the
        /// point parameter placed at (-1000, -1000) is removed right after it is added.
        /// </summary>
        public static void UpdateWires(GH_Document doc)
        {
            var holder = new GH_Document();
            doc.MergeDocument(holder, true, true);

            var paramLocker = new Param_Point();
            paramLocker.CreateAttributes();
            paramLocker.Attributes.Pivot = new PointF(-1000, -1000);
            doc.AddObject(paramLocker, false, int.MaxValue);
            doc.RemoveObject(paramLocker, false);
        }

        public static void ExpireScriptComponents(IEnumerable<IGH_DocumentObject> objs)
        {
            var runners = new List<string>
            {
                "GhPython.Component.ZuiPythonComponent",
                "ScriptComponents.Component_CSNET_Script",
                "ScriptComponents.Component_VBNET_Script",
                "RhinoCodePluginGH.Components.ScriptComponent",
                "RhinoCodePluginGH.Components.CSharpComponent",
                "RhinoCodePluginGH.Components.Python3Component",
                "RhinoCodePluginGH.Components.IronPython2Component",
            };

            foreach (var obj in objs)
            {
                // Only the first namespace segment is compared, lowercased, so a type like
                // "GhPython.X" matches any runner whose first segment is "ghpython".
                var typeName = obj.GetType().FullName.Split('.')[0].ToLower();
                // Since only first segments count, the list reduces to ghpython, scriptcomponents
                // and rhinocodeplugingh; for example, any type under RhinoCodePluginGH also
                // matches and is expired with recompute set to true.
                var isRunner = runners.Select(o => o.ToLower()).Any(t => t.Split('.')[0] == typeName);
                if (isRunner)
                {
                    obj.ExpireSolution(true);
                }
            }
        }

        /// <summary>
        /// Each key's Selected flag takes its dictionary value, and its layout is then expired so
        /// the changed state is drawn.
        /// </summary>
        public static void UpdateSelectionStates(Dictionary<IGH_DocumentObject, bool> objs)
        {
            foreach (var obj in objs.Keys)
            {
                obj.Attributes.Selected = objs[obj];
                obj.Attributes.ExpireLayout();
            }
        }

        #region "Encryption"

        /// <summary>
        /// Each call uses a fresh random IV, so the same password gives a different Base64 string
        /// every time, and all results decrypt with the shared key.
        /// </summary>
        public static string EncryptPassword(string plainText)
        {
            byte[] iv = GenerateRandomBytes(IvSize);

            using (Aes aes = Aes.Create())
            {
                aes.Key = AesKey;
                aes.IV = iv;

                using (var ms = new MemoryStream())
                {
                    ms.Write(iv, 0, iv.Length); // Prepend IV

                    using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    using (var sw = new StreamWriter(cs))
                    {
                        sw.Write(plainText);
                    }

                    // Read only after the writer and CryptoStream are disposed, which flushes the
                    // final padded block into ms.
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Expects the layout EncryptPassword writes; decoded data shorter than 16 bytes makes
        /// Array.Copy throw before any decryption.
        /// </summary>
        public static string DecryptPassword(string encryptedBase64)
        {
            byte[] fullData = Convert.FromBase64String(encryptedBase64);
            byte[] iv = new byte[IvSize];
            Array.Copy(fullData, 0, iv, 0, IvSize);

            using (Aes aes = Aes.Create())
            {
                aes.Key = AesKey;
                aes.IV = iv;

                // Reads only the bytes after the 16-byte IV prefix.
                using (var ms = new MemoryStream(fullData, IvSize, fullData.Length - IvSize))
                using (var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (var sr = new StreamReader(cs))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// SHA-256 always gives 32 bytes, so the AES key is 256 bits whatever the length of the
        /// source string.
        /// </summary>
        private static byte[] GetHashedKey()
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(encryptionKey));
            }
        }

        /// <summary>
        /// Uses the cryptographic generator for IV bytes.
        /// </summary>
        private static byte[] GenerateRandomBytes(int length)
        {
            byte[] bytes = new byte[length];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return bytes;
        }

        #endregion

        /// <summary>
        /// Throws ArgumentException on null or empty input; data that is not icon data fails in the
        /// Icon constructor instead.
        /// </summary>
        public static Image ImageFromBytes(byte[] iconBytes)
        {
            if (iconBytes == null || iconBytes.Length == 0)
                throw new ArgumentException("Icon data is null or empty.", nameof(iconBytes));

            using (var ms = new MemoryStream(iconBytes))
            {
                // Load as Icon first
                using (var icon = new Icon(ms))
                {
                    // Convert icon to bitmap
                    using var bitmap = icon.ToBitmap();

                    // It's often safer to return a clone since 'icon' will be disposed
                    return (Image)bitmap.Clone();
                }
            }
        }

        /// <summary>
        /// Same empty-input check as ImageFromBytes, but it returns the Icon itself with no bitmap
        /// conversion.
        /// </summary>
        public static Icon IconFromBytes(byte[] iconBytes)
        {
            if (iconBytes == null || iconBytes.Length == 0)
                throw new ArgumentException("Icon byte array is null or empty.");

            using (var ms = new MemoryStream(iconBytes))
            {
                return new Icon(ms);
            }
        }

        /// <summary>
        /// Eto counterpart of IconFromBytes, with the same null or empty check.
        /// </summary>
        public static Eto.Drawing.Icon EtoIconFromBytes(byte[] iconBytes)
        {
            if (iconBytes == null || iconBytes.Length == 0)
                throw new ArgumentException("Icon byte array is null or empty.");

            using (var ms = new MemoryStream(iconBytes))
            {
                return new Eto.Drawing.Icon(ms);
            }
        }
    }
}
