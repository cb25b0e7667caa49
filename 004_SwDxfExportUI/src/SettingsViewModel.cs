/*
 * Backs the settings dialog with an editable draft of the export settings. It keeps the file-name
 * template both as text and as a list of parts the user can add, remove and reorder. Every
 * template change goes through SetTemplate, which re-splits the text, rebuilds the part labels,
 * clamps the selection and rebuilds the preview for one sample position. Part edits work on a copy
 * of the list and come back through ApplyParts, which joins and re-splits it and restores the
 * selection by character offset. Save hands the draft to the supplied delegate and raises Saved
 * only when that delegate reports success.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using SwDxfExport.Core;

namespace SwDxfExport.UI
{
    public sealed class SettingsViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The sample position used for the preview. It may be null, in which case no file name is
        /// built.
        /// </summary>
        private readonly SheetPosition previewPosition;
        private readonly Func<ExportSettings, bool> save;
        private readonly WindowCommand addFieldCommand;
        private readonly WindowCommand removePartCommand;
        private readonly WindowCommand moveUpCommand;
        private readonly WindowCommand moveDownCommand;
        private readonly WindowCommand saveCommand;
        private string template;
        private string destinationFolder;
        private bool includeBendLines;
        private bool autoOpenReport;
        private bool showThumbnails;
        private string selectedField;
        private int selectedPartIndex = -1;
        /// <summary>
        /// Starts as a space, and a null assigned through the property also becomes a space.
        /// </summary>
        private string fileNameSeparator = " ";

        internal SettingsViewModel(
            ExportSettings settings,
            IEnumerable<SheetPosition> positions,
            SheetPosition previewPosition,
            Func<ExportSettings, bool> save,
            Func<string, string> chooseFolder)
        {
            this.previewPosition = previewPosition;
            this.save = save;
            // Collects custom property names from all positions, removes duplicates ignoring case,
            // sorts them by the current culture and turns them into field tokens. Names that yield
            // no token are dropped.
            IEnumerable<string> customProperties = positions
                .SelectMany(position => position.Properties.CustomProperties.Keys)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                .Select(DxfFileNameBuilder.CustomPropertyField)
                .Where(field => field != null);
            // Built-in fields come first, so the field preselected below is a built-in one
            // whenever any exist.
            AvailableFields = Array.AsReadOnly(DxfFileNameBuilder.BuiltInFields.Concat(customProperties).ToArray());
            selectedField = AvailableFields[0];
            addFieldCommand = new WindowCommand(AddField, () => SelectedField != null);
            removePartCommand = new WindowCommand(RemovePart, () => HasSelectedPart);
            moveUpCommand = new WindowCommand(() => MovePart(-1), () => HasSelectedPart && SelectedPartIndex > 0);
            // The move buttons are enabled only when a neighbour exists in that direction, which
            // keeps MovePart's swap index in range.
            moveDownCommand = new WindowCommand(() => MovePart(1), () => HasSelectedPart && SelectedPartIndex < Parts.Count - 1);
            // Save stays disabled while the template is invalid. SetTemplate refreshes this check
            // after each change.
            saveCommand = new WindowCommand(Save, () => TemplateError == null);
            BrowseCommand = new WindowCommand(() =>
            {
                string selected = chooseFolder(DestinationFolder);
                if (selected != null) { DestinationFolder = selected; }
            }, () => true);
            // Reset loads the same defaults that SettingsService.Load falls back to, but into the
            // draft only. Nothing is written until Save.
            ResetCommand = new WindowCommand(() => SetDraft(new ExportSettings(
                "",
                ExportSettings.DefaultFileNameTemplate,
                false,
                true,
                ExportSettings.DefaultFileNameSeparator,
                false)), () => true);
            // Runs last because SetDraft refreshes the commands, which must already exist.
            SetDraft(settings);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        internal event EventHandler Saved;

        public ICommand AddFieldCommand => addFieldCommand;
        public ICommand RemovePartCommand => removePartCommand;
        public ICommand MoveUpCommand => moveUpCommand;
        public ICommand MoveDownCommand => moveDownCommand;
        public ICommand SaveCommand => saveCommand;
        public ICommand ResetCommand { get; }
        public ICommand BrowseCommand { get; }
        public IReadOnlyList<string> AvailableFields { get; }
        public IReadOnlyList<string> Parts { get; private set; }
        public IReadOnlyList<string> PartLabels { get; private set; }
        public string PreviewFileName { get; private set; }
        public string PreviewPositionLabel { get; private set; }
        public string TemplateError { get; private set; }
        public string PreviewWarning { get; private set; }
        public string SaveError { get; private set; }

        public string Template
        {
            get { return template; }
            // Typing keeps the current part selection. SetTemplate clamps it if the text now has
            // fewer parts.
            set { SetTemplate(value ?? "", SelectedPartIndex); }
        }

        public string DestinationFolder
        {
            get { return destinationFolder; }
            set
            {
                // A null is stored as an empty string, and an equal value raises no change
                // notification.
                if (destinationFolder == (value ?? "")) { return; }
                destinationFolder = value ?? "";
                Notify("DestinationFolder");
            }
        }

        public bool IncludeBendLines
        {
            get { return includeBendLines; }
            set
            {
                if (includeBendLines == value) { return; }
                includeBendLines = value;
                Notify("IncludeBendLines");
            }
        }

        public bool AutoOpenReport
        {
            get { return autoOpenReport; }
            set
            {
                autoOpenReport = value;
                Notify("AutoOpenReport");
            }
        }

        public string SelectedField
        {
            get { return selectedField; }
            set
            {
                selectedField = value;
                Notify("SelectedField");
                // The add command depends on a field being selected, so its enabled state is
                // refreshed here.
                addFieldCommand.Refresh();
            }
        }

        public int SelectedPartIndex
        {
            get { return selectedPartIndex; }
            set
            {
                if (selectedPartIndex == value) { return; }
                selectedPartIndex = value;
                Notify("SelectedPartIndex");
                // The selection decides whether the remove and move commands are enabled.
                RefreshPartCommands();
            }
        }

        public string FileNameSeparator
        {
            get { return fileNameSeparator; }
            set
            {
                value = value ?? " ";
                if (fileNameSeparator == value) { return; }
                fileNameSeparator = value;
                Notify("FileNameSeparator");
                // The separator feeds the preview file name, so the preview is rebuilt.
                RefreshPreview();
            }
        }

        /// <summary>
        /// False for -1, which means no selection, and for any index beyond the end.
        /// </summary>
        private bool HasSelectedPart => SelectedPartIndex >= 0 && SelectedPartIndex < Parts.Count;

        /// <summary>
        /// Applies the settings field by field. The template goes in with no part selected. The
        /// separator comes after it and rebuilds the preview only if it differs. showThumbnails has
        /// no property here and is only carried through to Save.
        /// </summary>
        private void SetDraft(ExportSettings settings)
        {
            DestinationFolder = settings.DestinationFolder;
            IncludeBendLines = settings.IncludeBendLines;
            AutoOpenReport = settings.AutoOpenReport;
            showThumbnails = settings.ShowThumbnails;
            SetTemplate(settings.FileNameTemplate, -1);
            FileNameSeparator = settings.FileNameSeparator;
            SetSaveError(null);
        }

        private void SetTemplate(string value, int selection)
        {
            // Identical text means no work. ApplyParts sets SelectedPartIndex itself to cover this
            // case.
            if (template == value) { return; }
            template = value;
            Parts = DxfFileNameBuilder.SplitTemplate(value);
            // Field tokens begin with a brace and are shown as they are. Any other part is literal
            // text, shown through the LiteralPart format.
            PartLabels = Array.AsReadOnly(Parts.Select(part => part[0] == '{'
                ? part
                : string.Format(CultureInfo.CurrentCulture, WindowText.Get("LiteralPart"), part)).ToArray());
            Notify("Template");
            Notify("PartLabels");
            // Clamps the requested selection to the last part. With no parts, or a request of -1,
            // the selection becomes -1.
            SelectedPartIndex = Math.Min(selection, Parts.Count - 1);
            RefreshPartCommands();
            RefreshPreview();
            saveCommand.Refresh();
        }

        private void RefreshPreview()
        {
            bool replacedCharacters;
            // ValidateTemplate returns an error text or null, and reports whether characters would
            // be replaced. The sample name is built only for a valid template and an existing
            // sample position.
            TemplateError = DxfFileNameBuilder.ValidateTemplate(Template, out replacedCharacters);
            DxfFileNameResult preview = TemplateError == null && previewPosition != null
                ? DxfFileNameBuilder.Build(Template, previewPosition, null, FileNameSeparator)
                : null;
            PreviewPositionLabel = previewPosition == null
                ? WindowText.Get("NoPreviewPosition")
                : string.Format(
                    CultureInfo.CurrentCulture,
                    WindowText.Get("PreviewPositionFormat"),
                    DxfFileNameBuilder.GetDesignation(previewPosition.Key.FilePath),
                    previewPosition.Key.Configuration,
                    previewPosition.Body.Name);
            PreviewFileName = preview?.FileName;
            // Warnings are joined one per line: the build error, a note on replaced characters
            // from either check, and the names of fields that came out empty.
            var warnings = new List<string>();
            if (preview?.Error != null) { warnings.Add(preview.Error); }
            if (replacedCharacters || preview?.HasInvalidCharacters == true) { warnings.Add(WindowText.Get("CharactersReplaced")); }
            if (preview?.IsIncomplete == true) { warnings.Add(string.Format(CultureInfo.CurrentCulture, WindowText.Get("EmptyFields"), string.Join(", ", preview.EmptyTokens))); }
            PreviewWarning = string.Join(Environment.NewLine, warnings);
            Notify("TemplateError");
            Notify("PreviewPositionLabel");
            Notify("PreviewFileName");
            Notify("PreviewWarning");
        }

        private void AddField()
        {
            var updated = Parts.ToList();
            // The new field goes right after the selected part, or at the end when nothing is
            // selected.
            int insertion = HasSelectedPart ? SelectedPartIndex + 1 : updated.Count;
            updated.Insert(insertion, SelectedField);
            ApplyParts(updated, insertion);
        }

        private void RemovePart()
        {
            var updated = Parts.ToList();
            int removed = SelectedPartIndex;
            updated.RemoveAt(removed);
            // The selection stays at the same index, which now holds the next part, or moves to
            // the last part. Removing the only part leaves -1.
            ApplyParts(updated, Math.Min(removed, updated.Count - 1));
        }

        private void MovePart(int direction)
        {
            var updated = Parts.ToList();
            int from = SelectedPartIndex;
            int to = from + direction;
            string part = updated[from];
            // Swaps the selected part with its neighbour, and the selection follows the moved
            // part.
            updated[from] = updated[to];
            updated[to] = part;
            ApplyParts(updated, to);
        }

        private void ApplyParts(IReadOnlyList<string> parts, int index)
        {
            // The selection is looked up in the re-split text rather than taken from the list
            // index, so it still points at the right text if splitting the joined string does not
            // reproduce the edited list.
            string value = string.Concat(parts);
            int selection = -1;
            if (index >= 0)
            {
                // This is the character offset where the wanted part starts, and the loop picks
                // the part containing that offset. Example: for parts {A}, -, {B} and index 2, the
                // offset is 4. It drops to 1 after {A}, to 0 after -, and to -3 after {B}, so the
                // selection is 2.
                int remaining = parts.Take(index).Sum(part => part.Length);
                foreach (string part in DxfFileNameBuilder.SplitTemplate(value))
                {
                    ++selection;
                    remaining -= part.Length;
                    if (remaining < 0) { break; }
                }
            }
            SetTemplate(value, selection);
            // Set again because SetTemplate returns early when the text is unchanged, as when two
            // equal parts are swapped.
            SelectedPartIndex = selection;
        }

        private void Save()
        {
            // showThumbnails passes through unchanged from the loaded settings or the last reset.
            if (save(new ExportSettings(
                DestinationFolder,
                Template,
                IncludeBendLines,
                AutoOpenReport,
                FileNameSeparator,
                showThumbnails)))
            {
                SetSaveError(null);
                // SettingsWindow sets its DialogResult when this event fires.
                Saved?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                SetSaveError(WindowText.Get("SettingsSaveFailed"));
            }
        }

        private void SetSaveError(string error)
        {
            SaveError = error;
            Notify("SaveError");
        }

        private void RefreshPartCommands()
        {
            moveUpCommand.Refresh();
            moveDownCommand.Refresh();
            removePartCommand.Refresh();
        }

        private void Notify(string property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }
    }
}
