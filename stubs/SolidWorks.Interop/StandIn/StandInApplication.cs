// Stand-in for the SOLIDWORKS application: an in-memory session in which callers build documents.
/*
 * Keeps the documents built in it, the open ones and the active one, the user preferences the
 * add-in reads and writes, the working folder and the command manager. Every document built here is
 * also written to its path as a small stand-in file naming it, so the file can be copied and opened
 * again. Switching or closing documents raises the application events. It renders nothing: a
 * preview is only the bytes a caller gave the document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.StandIn
{
    public sealed class StandInApplication : ISldWorks, DSldWorksEvents_Event
    {
        internal const string FileMarker = "SOLIDWORKS stand-in document";
        private readonly List<StandInDocument> documents = new List<StandInDocument>();
        private readonly List<StandInDocument> open = new List<StandInDocument>();
        private readonly Dictionary<int, bool> toggles = new Dictionary<int, bool>();
        private readonly Dictionary<int, int> integers = new Dictionary<int, int>();
        private readonly Dictionary<int, string> stringLists = new Dictionary<int, string>();
        private readonly StandInCommandManager commands = new StandInCommandManager();
        private StandInDocument? active;
        private object? callbacks;
        private string workingDirectory = Directory.GetCurrentDirectory();

        public event DSldWorksEvents_ActiveModelDocChangeNotifyEventHandler? ActiveModelDocChangeNotify;
        public event DSldWorksEvents_FileCloseNotifyEventHandler? FileCloseNotify;

        public StandInPart AddPart(string path) => Add(new StandInPart(this, path));

        public StandInAssembly AddAssembly(string path) => Add(new StandInAssembly(this, path));

        /// <summary>Opens a built document, as the user does, and makes it active.</summary>
        public void Open(StandInDocument document)
        {
            if (!open.Contains(document)) open.Add(document);
            SetActive(document);
        }

        /// <summary>Runs the callback of the menu item with this title, as the host does on a click.</summary>
        public object? RunCommand(string title)
        {
            var item = commands.Items.Where(entry => entry.Title == title).Select(entry => entry.Callback).FirstOrDefault()
                ?? throw new InvalidOperationException("No menu item: " + title);
            return callbacks?.GetType().GetMethod(item)?.Invoke(callbacks, null);
        }

        /// <summary>Titles of the menu items whose groups are active.</summary>
        public IReadOnlyList<string> MenuItems => commands.Items.Select(item => item.Title).ToArray();

        public ModelDoc2? IActiveDoc2 => active;

        public ModelDoc2? OpenDoc6(string FileName, int Type, int Options, string Configuration, ref int Errors, ref int Warnings)
        {
            Warnings = 0;
            var document = open.FirstOrDefault(item => SamePath(item.Path, FileName));
            if (document is null)
            {
                var source = File.Exists(FileName) ? File.ReadAllLines(FileName) : Array.Empty<string>();
                var definition = source.Length == 2 && source[0] == FileMarker
                    ? documents.FirstOrDefault(item => SamePath(item.Path, source[1]))
                    : null;
                if (definition is null || definition.GetType() != Type)
                {
                    Errors = 2;
                    return null;
                }
                document = definition.CopyTo(FileName);
                open.Add(document);
            }
            Errors = 0;
            SetActive(document);
            return document;
        }

        public object? ActivateDoc3(string Name, bool UseUserPreferences, int Option, ref int Errors)
        {
            var document = open.FirstOrDefault(item => item.GetTitle() == Name);
            Errors = document is null ? 1 : 0;
            if (document is not null) SetActive(document);
            return document;
        }

        public object? GetOpenDocumentByName(string DocumentName) => open.FirstOrDefault(item =>
            SamePath(item.Path, DocumentName) || string.Equals(item.GetTitle(), DocumentName, StringComparison.OrdinalIgnoreCase));

        public void CloseDoc(string Name)
        {
            var document = open.FirstOrDefault(item => item.GetTitle() == Name);
            if (document is null) return;
            open.Remove(document);
            FileCloseNotify?.Invoke(document.Path, 0);
            if (ReferenceEquals(active, document)) SetActive(open.LastOrDefault());
        }

        public string GetCurrentWorkingDirectory() => workingDirectory;

        public bool SetCurrentWorkingDirectory(string CurrentWorkingDirectory)
        {
            if (!Directory.Exists(CurrentWorkingDirectory)) return false;
            workingDirectory = CurrentWorkingDirectory;
            return true;
        }

        /// <summary>
        /// A preference not set in this session reads as empty, zero or false, unlike SOLIDWORKS,
        /// which returns the user's stored setting or its default.
        /// </summary>
        public string GetUserPreferenceStringListValue(int UserPreference) =>
            stringLists.TryGetValue(UserPreference, out var value) ? value : "";

        public void SetUserPreferenceStringListValue(int UserPreference, string Value) => stringLists[UserPreference] = Value ?? "";

        public int GetUserPreferenceIntegerValue(int UserPreferenceValue) =>
            integers.TryGetValue(UserPreferenceValue, out var value) ? value : 0;

        public bool SetUserPreferenceIntegerValue(int UserPreferenceValue, int Value)
        {
            integers[UserPreferenceValue] = Value;
            return true;
        }

        public bool GetUserPreferenceToggle(int UserPreferenceToggle) =>
            toggles.TryGetValue(UserPreferenceToggle, out var value) && value;

        public void SetUserPreferenceToggle(int UserPreferenceValue, bool OnFlag) => toggles[UserPreferenceValue] = OnFlag;

        /// <summary>
        /// Compares references only, whereas SOLIDWORKS also reports two different interface
        /// pointers to one entity as the same.
        /// </summary>
        public int IsSame(object Object1, object Object2) =>
            (int)(ReferenceEquals(Object1, Object2) ? swObjectEquality.swObjectSame : swObjectEquality.swObjectNotSame);

        /// <summary>
        /// ConfigName and the file on disk are ignored: this stub writes the bytes given to the
        /// document, while SOLIDWORKS reads the preview saved in the file.
        /// </summary>
        public bool GetPreviewBitmapFile(string DocumentPath, string? ConfigName, string BitMapFile)
        {
            var document = documents.FirstOrDefault(item => SamePath(item.Path, DocumentPath));
            if (document?.Preview is null) return false;
            File.WriteAllBytes(BitMapFile, document.Preview);
            return true;
        }

        public bool SetAddinCallbackInfo2(int ModuleHandle, object AddinCallbacks, int Cookie)
        {
            callbacks = AddinCallbacks;
            return AddinCallbacks is not null;
        }

        public ICommandManager GetCommandManager(int Cookie) => commands;

        internal void RaiseActiveDocumentChanged() => ActiveModelDocChangeNotify?.Invoke();

        private T Add<T>(T document) where T : StandInDocument
        {
            documents.Add(document);
            var folder = Path.GetDirectoryName(document.Path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllLines(document.Path, new[] { FileMarker, document.Path });
            return document;
        }

        private void SetActive(StandInDocument? document)
        {
            if (ReferenceEquals(active, document)) return;
            active = document;
            RaiseActiveDocumentChanged();
        }

        internal static bool SamePath(string? first, string? second) =>
            string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
    }
}
