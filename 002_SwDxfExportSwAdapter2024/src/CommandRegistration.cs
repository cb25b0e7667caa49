/*
 * Adds one menu command to SOLIDWORKS through its command manager, and Dispose removes it again.
 * The constructor binds the add-in callbacks, creates a command group, writes embedded PNG icons
 * to a new temporary folder and assigns them, adds the menu item and activates the group. If any
 * step fails, the steps already done are undone before the exception is rethrown. Dispose removes
 * the group, releases the manager and deletes the icon folder, then sets the manager to null, so
 * any later call returns at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SwDxfExport.Core;

namespace SwDxfExport.SwAdapter2024
{
    internal sealed class CommandRegistration : IDisposable
    {
        private const int GroupId = 1;
        private const int CommandId = 1;
        private readonly ILog log;
        /// <summary>
        /// Set only once TrySetIcons has created the folder; null means there is nothing to delete.
        /// </summary>
        private string iconDirectory;
        /// <summary>
        /// Non-null while the command is registered; Dispose treats null as already disposed.
        /// </summary>
        private ICommandManager manager;

        internal CommandRegistration(
            object application,
            object callbacks,
            int cookie,
            string groupTitle,
            string commandTitle,
            string commandHint,
            string callbackName,
            string enableName,
            ILog log)
        {
            this.log = log;
            var sw = (ISldWorks)application;
            if (!sw.SetAddinCallbackInfo2(0, callbacks, cookie))
                throw new InvalidOperationException("Не удалось подключить обработчики надстройки.");

            manager = sw.GetCommandManager(cookie);
            if (manager == null)
                throw new InvalidOperationException("Диспетчер команд SOLIDWORKS недоступен.");

            ICommandGroup group = null;
            try
            {
                int error = 0;
                group = manager.CreateCommandGroup2(GroupId, groupTitle, commandHint, "", -1,
                    false, ref error);
                if (group == null)
                    throw new InvalidOperationException("Не удалось создать группу команд " +
                        "SOLIDWORKS (" + error + ").");

                // Index 0 selects the first image in the icon lists; -1 adds the command without
                // an icon, so failed icons still leave a working menu item.
                var iconIndex = TrySetIcons(group) ? 0 : -1;
                var position = group.AddCommandItem2(commandTitle, -1, commandHint, commandTitle,
                    iconIndex, callbackName, enableName, CommandId, (int)swCommandItemType_e.swMenuItem);
                if (position < 0)
                    throw new InvalidOperationException("Не удалось добавить команду экспорта.");
                group.HasMenu = true;
                group.HasToolbar = false;
                if (!group.Activate())
                    throw new InvalidOperationException("Не удалось активировать группу команд.");
            }
            catch
            {
                // A created group needs the full Dispose, which removes it and deletes the icons;
                // before that point only the manager needs releasing.
                if (group != null) Dispose(); else
                {
                    Marshal.ReleaseComObject(manager);
                    manager = null;
                }
                throw;
            }
            finally
            {
                // Releases only this local reference, on success and failure alike; the command
                // manager still tracks the group by GroupId.
                if (group != null) Marshal.ReleaseComObject(group);
            }
        }

        /// <summary>
        /// One file per size: for example, 32 reads resource "CommandIcons.32.png" and writes
        /// "32.png".
        /// </summary>
        private static readonly int[] IconSizes = { 20, 32, 40, 64, 96, 128 };

        private bool TrySetIcons(ICommandGroup group)
        {
            try
            {
                // The GUID-named folder keeps each registration's files apart from those of any
                // other.
                iconDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),
                    "SwDxfExport.Icons." + Guid.NewGuid().ToString("N"))).FullName;
                var paths = IconSizes.Select(size =>
                {
                    var name = size + ".png";
                    var path = Path.Combine(iconDirectory, name);
                    using (var resource = typeof(CommandRegistration).Assembly.GetManifestResourceStream(
                        "CommandIcons." + name))
                    using (var destination = File.Create(path))
                    {
                        // File.Create has already run, so a missing resource leaves an empty file
                        // behind; FileNotFoundException is an IOException, so the catch below
                        // handles it.
                        if (resource == null)
                            throw new FileNotFoundException(name);
                        resource.CopyTo(destination);
                    }
                    return path;
                }).ToArray();
                // ToArray above has already written every file before the lists are assigned.
                group.MainIconList = paths;
                group.IconList = paths;
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException ||
                ex is COMException)
            {
                // The folder stays recorded in iconDirectory, so Dispose still deletes partly
                // written files.
                log?.Warning("Не удалось загрузить иконку команды SOLIDWORKS.", ex.ToString());
                return false;
            }
        }

        private void DeleteIcons()
        {
            if (iconDirectory == null)
                return;
            try { Directory.Delete(iconDirectory, true); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                log?.Warning("Не удалось удалить временные иконки SOLIDWORKS.", ex.ToString());
            }
            finally
            {
                // Cleared even when deletion fails, so the folder is never deleted a second time.
                iconDirectory = null;
            }
        }

        public void Dispose()
        {
            if (manager == null)
                return;
            try
            {
                var result = (swRemoveCommandGroupErrors)manager.RemoveCommandGroup2(GroupId, true);
                if (result != swRemoveCommandGroupErrors.swRemoveCommandGroup_Success)
                    throw new InvalidOperationException("Не удалось удалить группу команд " +
                        "SOLIDWORKS (" + result + ").");
            }
            finally
            {
                // In finally, so the release and the icon deletion still run when removal fails
                // and its exception propagates.
                Marshal.ReleaseComObject(manager);
                manager = null;
                DeleteIcons();
            }
        }
    }
}
