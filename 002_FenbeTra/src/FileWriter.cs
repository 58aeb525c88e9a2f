/*
 * Saves and loads one object as JSON in a file whose path is kept in the shared static filepath.
 * SetFilepath must therefore run before any load or save, and every call uses the same file. The
 * unencrypted variants read and write raw JSON, while the others pass the text through
 * AppServerEncryption with a fixed passphrase. The untyped loaders return null when the file is
 * absent or unreadable; the generic loaders instead fall back to the untyped encrypted loader and
 * cast its result.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using FenbeTra.API;

namespace FenbeTra
{
    public class FileWriter
    {
        public static string filepath;

        public static void SetFilepath(Environment.SpecialFolder folderType, string fileName, string fileType)
        {
            try
            {
                // Builds folder/name.type, so Personal, "user", "json" gives "<personal
                // folder>/user.json". If the folder lookup throws, the path becomes empty and
                // later loads find no file.
                filepath = string.Format("{0}/{1}.{2}", Environment.GetFolderPath(folderType), fileName, fileType);
            }
            catch (Exception ec)
            {
                filepath = string.Empty;
            }
        }

        public static object LoadFile()
        {
            // File.Exists is false for a null or empty path, so an unset filepath also returns
            // null here.
            if (!File.Exists(filepath) || string.IsNullOrEmpty(filepath))
                return null;

            try
            {
                string sTextFromFile = File.ReadAllText(filepath);
                sTextFromFile = AppServerEncryption.DecryptStringAES(sTextFromFile, "ENCRYPTION_KEY_PHRASE_PLACEHOLDER");
                // With no target type, Newtonsoft returns its own token objects or primitive
                // values rather than a typed model.
                return JsonConvert.DeserializeObject(sTextFromFile);
            }
            catch (Exception ec)
            {
                return null;
            }
        }

        public static object LoadFileUnencryted()
        {
            if (!File.Exists(filepath) || string.IsNullOrEmpty(filepath))
                return null;

            try
            {
                string sTextFromFile = File.ReadAllText(filepath);
                return JsonConvert.DeserializeObject(sTextFromFile);
            }
            catch (Exception ec)
            {
                return null;
            }
        }

        public static TObject LoadFile<TObject>()
        {
            if (!File.Exists(filepath) || string.IsNullOrEmpty(filepath))
                return (TObject) LoadFile();

            try
            {
                string sTextFromFile = File.ReadAllText(filepath);
                sTextFromFile = AppServerEncryption.DecryptStringAES(sTextFromFile, "ENCRYPTION_KEY_PHRASE_PLACEHOLDER");
                return JsonConvert.DeserializeObject<TObject>(sTextFromFile);
            }
            catch (Exception ec)
            {
                return (TObject) LoadFile();
            }
        }

        public static TObject LoadFileUnencryted<TObject>()
        {
            if (!File.Exists(filepath) || string.IsNullOrEmpty(filepath))
                return (TObject) LoadFile();

            try
            {
                string sTextFromFile = File.ReadAllText(filepath);
                return JsonConvert.DeserializeObject<TObject>(sTextFromFile);
            }
            catch (Exception ec)
            {
                return (TObject) LoadFile();
            }
        }



        public static void SaveFileUnencrypted<TObject>(TObject value)
        {
            string data;
            try
            {
                data = JsonConvert.SerializeObject(value);
            }
            catch (Exception ec)
            {
                throw;
            }

            File.WriteAllText(filepath, data);
        }

        public static void SaveFile<TObject>(TObject value)
        {
            string data;
            try
            {
                var jsonValue = JsonConvert.SerializeObject(value);
                data = AppServerEncryption.EncryptStringAES(jsonValue, "ENCRYPTION_KEY_PHRASE_PLACEHOLDER");
            }
            catch (Exception ec)
            {
                data = string.Empty;
            }

            // If serializing or encrypting fails, an empty string is written and replaces whatever
            // the file held; the unencrypted save instead rethrows and leaves the file untouched.
            File.WriteAllText(filepath, data);
        }


    }
}
