/*
 * Holds the user's export choices as one immutable object whose constructor defaults match the
 * values JsonSettingsStore uses for absent keys, so a new instance and a settings file with only a
 * schema version give the same settings.
 */
using System;

namespace SwDxfExport.Core
{
    /// <summary>Immutable reusable controls for DXF export generation.</summary>
    public sealed class ExportSettings
    {
        /// <summary>Default separator substituted for the {Разделитель} variable.</summary>
        public const string DefaultFileNameSeparator = " ";

        /// <summary>Default template using Cyrillic placeholder values: id, configuration, thickness, material and item quantity.</summary>
        public const string DefaultFileNameTemplate =
            "{Обозначение}{Разделитель}{Конфигурация}{Разделитель}{Толщина}мм" +
            "{Разделитель}{Материал}{Разделитель}{Количество}шт";

        /// <summary>Creates settings; <paramref name="destinationFolder"/> may be empty and is checked before export.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="destinationFolder"/> or <paramref name="fileNameTemplate"/> is <see langword="null"/>.</exception>
        public ExportSettings(string destinationFolder = "",
                              string fileNameTemplate = DefaultFileNameTemplate,
                              bool includeBendLines = false,
                              bool autoOpenReport = true,
                              string fileNameSeparator = DefaultFileNameSeparator,
                              bool showThumbnails = false)
        {
            // Folder and template reject null, but empty or whitespace values are accepted.
            DestinationFolder = destinationFolder ?? throw new ArgumentNullException(nameof(destinationFolder));
            FileNameTemplate = fileNameTemplate ?? throw new ArgumentNullException(nameof(fileNameTemplate));
            IncludeBendLines = includeBendLines;
            AutoOpenReport = autoOpenReport;
            ShowThumbnails = showThumbnails;
            // Unlike the folder and template, a null separator does not throw and falls back to a
            // single space, while an empty string is kept as it is.
            FileNameSeparator = fileNameSeparator
                ?? DefaultFileNameSeparator;
        }

        /// <summary>Absolute destination folder; default is an empty string.</summary>
        public string DestinationFolder { get; }
        /// <summary>Naming template; <see cref="ExportSettings.DefaultFileNameTemplate"/> uses Cyrillic placeholder values.</summary>
        public string FileNameTemplate { get; }
        /// <summary>Whether bend lines are requested when SOLIDWORKS exports supported geometry.</summary>
        public bool IncludeBendLines { get; }
        /// <summary>Whether the report opens automatically after export.</summary>
        public bool AutoOpenReport { get; }
        /// <summary>Whether preview thumbnails are shown for scanned components.</summary>
        public bool ShowThumbnails { get; }
        /// <summary>Separator substituted for the {Разделитель} variable.</summary>
        public string FileNameSeparator { get; }
    }
}
