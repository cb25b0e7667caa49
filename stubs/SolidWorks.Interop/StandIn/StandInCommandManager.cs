// Stand-in for the SOLIDWORKS command manager: records the add-in's command groups and menu items.
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.StandIn
{
    internal sealed class StandInCommandManager : ICommandManager
    {
        private readonly Dictionary<int, StandInCommandGroup> groups = new Dictionary<int, StandInCommandGroup>();

        /// <summary>Menu items of the groups that are active.</summary>
        internal IEnumerable<(string Title, string Callback)> Items =>
            groups.Values.Where(group => group.Active && group.HasMenu).SelectMany(group => group.Items);

        public ICommandGroup? CreateCommandGroup2(int UserID, string Title, string ToolTip, string Hint, int Position,
            bool IgnorePreviousVersion, ref int Errors)
        {
            Errors = groups.ContainsKey(UserID) ? 1 : 0;
            if (Errors != 0) return null;
            return groups[UserID] = new StandInCommandGroup();
        }

        public int RemoveCommandGroup2(int UserID, bool RuntimeOnly) =>
            (int)(groups.Remove(UserID) ? swRemoveCommandGroupErrors.swRemoveCommandGroup_Success
                : swRemoveCommandGroupErrors.swRemoveCommandGroup_Failed);
    }

    internal sealed class StandInCommandGroup : ICommandGroup
    {
        internal List<(string Title, string Callback)> Items { get; } = new List<(string, string)>();
        internal bool Active { get; private set; }
        public bool HasMenu { get; set; }
        public bool HasToolbar { get; set; }
        public object? MainIconList { get; set; }
        public object? IconList { get; set; }

        /// <summary>
        /// Position, MenuTBOption and EnableMethod are ignored here, so every item shows in the
        /// menu whenever its group is active and has a menu.
        /// </summary>
        public int AddCommandItem2(string Name, int Position, string HintString, string ToolTip, int ImageListIndex,
            string CallbackFunction, string EnableMethod, int UserID, int MenuTBOption)
        {
            Items.Add((Name, CallbackFunction));
            return Items.Count - 1;
        }

        public bool Activate() => Active = true;
    }
}
