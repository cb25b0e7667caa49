/*
 * Loads and saves the export settings through a JSON store, treating file-access failures as
 * logged warnings instead of errors. It remembers the last settings loaded or saved, so TrySave
 * can skip the write when the compared fields are unchanged.
 */
using System;
using System.IO;
using System.Security;
using SwDxfExport.Core;

namespace SwDxfExport.UI
{
    public sealed class SettingsService
    {
        private readonly JsonSettingsStore store;
        private readonly ILog log;
        /// <summary>
        /// Holds the last settings loaded or saved. It is null until the first Load, so a TrySave
        /// before Load always writes.
        /// </summary>
        private ExportSettings savedSettings;

        public SettingsService(string appDataFolder = null, ILog log = null)
        {
            this.log = log ?? TraceLog.Current;
            store = new JsonSettingsStore(this.log, appDataFolder);
        }

        internal ExportSettings Load()
        {
            try
            {
                // Only IO, access and security errors fall back to defaults. Any other exception
                // from the store reaches the caller.
                savedSettings = store.Load();
            }
            catch (Exception exception) when (IsFileAccessError(exception))
            {
                log.Warning(WindowText.Get("SettingsLoadFailed"), exception.ToString());
                // Defaults are: no folder, the built-in name template, no bend lines, the report
                // opened automatically, a space as separator, and no thumbnails.
                savedSettings = new ExportSettings(
                    "",
                    ExportSettings.DefaultFileNameTemplate,
                    false,
                    true,
                    ExportSettings.DefaultFileNameSeparator,
                    false);
            }
            return savedSettings;
        }

        internal bool TrySave(ExportSettings settings)
        {
            // Compares DestinationFolder, FileNameTemplate, FileNameSeparator, IncludeBendLines,
            // AutoOpenReport and ShowThumbnails. When all of them match the cached settings,
            // nothing is written and the call reports success.
            if (savedSettings != null
                && savedSettings.DestinationFolder == settings.DestinationFolder
                && savedSettings.FileNameTemplate == settings.FileNameTemplate
                && savedSettings.FileNameSeparator == settings.FileNameSeparator
                && savedSettings.IncludeBendLines == settings.IncludeBendLines
                && savedSettings.AutoOpenReport == settings.AutoOpenReport
                && savedSettings.ShowThumbnails == settings.ShowThumbnails)
            {
                return true;
            }
            try
            {
                store.Save(settings);
                // The settings are cached only after a successful write, so a failed save is tried
                // again on the next call, even with the same values.
                savedSettings = settings;
                return true;
            }
            catch (Exception exception) when (IsFileAccessError(exception))
            {
                // Failing to remember a preference must not invalidate a completed export.
                log.Warning(WindowText.Get("SettingsSaveFailed"), exception.ToString());
                return false;
            }
        }

        /// <summary>
        /// Groups the exceptions that mean the file or its folder could not be read or written.
        /// </summary>
        private static bool IsFileAccessError(Exception exception)
        {
            return exception is IOException || exception is UnauthorizedAccessException || exception is SecurityException;
        }
    }
}
