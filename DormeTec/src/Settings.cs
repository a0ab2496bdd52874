using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace DormeTec
{
    // Ustawienia uzytkownika w pliku obok agent.log; jezyk jest wspolny dla komputera.
    internal class Settings
    {
        public string Language;
        public string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PDF");
        public int PaperSize;
        public bool AutoSave = true;
        public int NextId = 1;
        public bool Notify = true;
        public int BatchWait = 3;
        public string NameSingle = "<document>";
        public string NameMulti = "<document> <number>";
        public int Bold;
        public bool UseMrn;
        public string ContentName = "<found>";
        public string SearchText = "MRN";
        public bool TakeLine;

        public static string UserFile
        {
            get { return Path.Combine(Path.GetDirectoryName(AgentContext.LogFile), "settings.json"); }
        }

        public static Settings Load()
        {
            Settings s = new Settings();
            s.Language = L.MachineLanguage();
            Dictionary<string, object> o = Read();
            if (o == null) return s;
            s.Folder = Text(o, "Folder", s.Folder);
            s.PaperSize = Json.Int(o, "PaperSize", s.PaperSize);
            s.AutoSave = Flag(o, "AutoSave", s.AutoSave);
            s.NextId = Json.Int(o, "NextId", s.NextId);
            s.Notify = Flag(o, "Notify", s.Notify);
            s.BatchWait = Json.Int(o, "BatchWait", s.BatchWait);
            s.NameSingle = Text(o, "NameSingle", s.NameSingle);
            s.NameMulti = Text(o, "NameMulti", s.NameMulti);
            s.Bold = Json.Int(o, "Bold", s.Bold);
            s.UseMrn = Flag(o, "UseMrn", s.UseMrn);
            s.ContentName = Text(o, "ContentName", s.ContentName);
            s.SearchText = Text(o, "SearchText", s.SearchText);
            s.TakeLine = Flag(o, "TakeLine", s.TakeLine);
            return s;
        }

        public void Save()
        {
            Write(new Dictionary<string, object> {
                {"Folder", Folder}, {"PaperSize", PaperSize}, {"AutoSave", AutoSave}, {"NextId", NextId},
                {"Notify", Notify}, {"BatchWait", BatchWait}, {"NameSingle", NameSingle}, {"NameMulti", NameMulti},
                {"Bold", Bold}, {"UseMrn", UseMrn}, {"ContentName", ContentName}, {"SearchText", SearchText},
                {"TakeLine", TakeLine}
            });
            if (L.Known(Language) && Language != L.MachineLanguage())
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\PRINT-PDF-RemoteAdmin.pl"))
                    key.SetValue("Language", Language);
        }

        // Zmienia w pliku tylko nastepny numer; reszta zostaje, jak byla.
        public static void SaveNextId(int id)
        {
            Dictionary<string, object> o = Read() ?? new Dictionary<string, object>();
            o["NextId"] = id;
            Write(o);
        }

        static Dictionary<string, object> Read()
        {
            try
            {
                if (!File.Exists(UserFile)) return null;
                return new JavaScriptSerializer().DeserializeObject(File.ReadAllText(UserFile, Encoding.UTF8)) as Dictionary<string, object>;
            }
            catch (Exception ex)
            {
                Util.Log(AgentContext.LogFile, "Odczyt ustawien: " + ex.Message);
                return null;
            }
        }

        static void Write(Dictionary<string, object> o)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(UserFile));
            string tmp = UserFile + ".tmp";
            File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(o), new UTF8Encoding(false));
            if (File.Exists(UserFile)) File.Delete(UserFile);
            File.Move(tmp, UserFile);
        }

        static string Text(Dictionary<string, object> o, string key, string fallback)
        {
            return o.ContainsKey(key) && o[key] is string ? (string)o[key] : fallback;
        }

        static bool Flag(Dictionary<string, object> o, string key, bool fallback)
        {
            return o.ContainsKey(key) && o[key] is bool ? (bool)o[key] : fallback;
        }
    }
}
