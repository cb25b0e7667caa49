/*
 * Presents one body of a part configuration as a list row: its identifying columns, the file name
 * built from the current template, a checked state and a status line. The name preview is computed
 * at construction and again by UpdatePreview. UpdatePreview only marks the status stale; the owner
 * then calls UpdateStatus with the row's name-conflict flag to rebuild the status text. Thumbnails
 * load lazily through a delegate, which stays null when no thumbnail source is given.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Media;
using SwDxfExport.Core;

namespace SwDxfExport.UI
{
    public sealed class SheetPositionRow : INotifyPropertyChanged
    {
        private bool isChecked;
        private DxfFileNameResult preview;
        /// <summary>
        /// True when the preview has changed since the status text was last built. It starts true
        /// so the constructor builds the status.
        /// </summary>
        private bool statusNeedsUpdate = true;

        internal SheetPositionRow(
            SheetPosition position,
            string template,
            string separator,
            PartThumbnails thumbnails = null)
        {
            Position = position;
            if (thumbnails != null)
            {
                // A delegate rather than a loaded image, so nothing is read until a thumbnail
                // control asks for it.
                PartThumbnail = () => thumbnails.LoadAsync(position);
            }
            Designation = DxfFileNameBuilder.GetDesignation(position.Key.FilePath);
            RelativeDestinationFolder = DxfFileNameBuilder.GetRelativeDestinationFolder(position);
            preview = DxfFileNameBuilder.Build(template, position, null, separator);
            // Rows start checked only when a flat pattern exists and the built name is valid.
            isChecked = CanCheck && preview.IsValid;
            UpdateStatus(false);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public Func<Task<ImageSource>> PartThumbnail { get; }
        public SheetPosition Position { get; }
        public string Designation { get; }
        public string Configuration => Position.Key.Configuration;
        public string BodyName => Position.Body.Name;
        public string Material => Position.Properties.Material ?? "";
        public double Thickness => Position.Body.ThicknessMm;
        public int Quantity => Position.Quantity;
        internal string RelativeDestinationFolder { get; }
        public string FileName => preview.FileName;
        /// <summary>
        /// A row has an error only when it has no flat pattern or an invalid name. Empty fields and
        /// name conflicts do not count.
        /// </summary>
        public bool HasError => !Position.Body.IsFlatPatternReady || !preview.IsValid;
        public bool HasEmptyFields => preview.IsIncomplete;
        public bool HasConflict { get; private set; }
        public bool CanCheck => Position.Body.IsFlatPatternReady;
        internal bool SelectionLocked { get; set; }
        public string Status { get; private set; }

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                // Ignored while selection is locked or when the value is unchanged. Checking a row
                // without a flat pattern is refused, but unchecking it is allowed.
                if (SelectionLocked || isChecked == value || (value && !CanCheck)) { return; }
                isChecked = value;
                Notify("IsChecked");
            }
        }

        internal void UpdatePreview(string template, string separator)
        {
            preview = DxfFileNameBuilder.Build(template, Position, null, separator);
            // Only marks the status stale. The text changes the next time UpdateStatus is called.
            statusNeedsUpdate = true;
            Notify("FileName");
            Notify("HasError");
            Notify("HasEmptyFields");
        }

        internal void UpdateStatus(bool hasConflict)
        {
            // Skips the rebuild when the preview is unchanged and the conflict flag matches the
            // current one.
            if (! statusNeedsUpdate && HasConflict == hasConflict) { return; }
            statusNeedsUpdate = false;
            var messages = new List<string>();
            if (!CanCheck) { messages.Add(Position.Body.FlatPatternFailureReason); }
            if (!preview.IsValid) { messages.Add(preview.Error); }
            if (HasEmptyFields) { messages.Add(string.Format(CultureInfo.CurrentCulture, WindowText.Get("EmptyFields"), string.Join(", ", preview.EmptyTokens))); }
            if (hasConflict) { messages.Add(WindowText.Get("NameConflict")); }
            // Reasons are joined with a middle dot in this order: flat pattern failure, name
            // error, empty fields, conflict. With no reasons, the row reads as ready.
            string status = messages.Count == 0 ? WindowText.Get("Ready") : string.Join(" · ", messages);
            if (Status != status)
            {
                Status = status;
                Notify("Status");
            }
            if (HasConflict != hasConflict)
            {
                HasConflict = hasConflict;
                Notify("HasConflict");
            }
        }

        internal bool Matches(string query)
        {
            // Matches when any of the five columns contains the query, ignoring case. An empty
            // query matches every row, since Material is never null.
            return Contains(Designation, query) || Contains(Configuration, query)
                 || Contains(BodyName, query) || Contains(Material, query) || Contains(FileName, query);
        }

        private static bool Contains(string value, string query)
            => value?.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0;

        private void Notify(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
