/*
 * Implements the host's add-in contract and the COM registration hooks for the DXF export command.
 * ConnectToSW builds a SolidWorksAdapter, an ExportWindowHost over it, and a CommandRegistration
 * that names ShowExportWindow and EnableExportWindow as its callbacks, all sharing
 * TraceLog.Current. DisconnectFromSW disposes these in reverse order and clears the fields.
 * Register and Unregister add and remove the add-in's keys in the 64-bit registry.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SolidWorks.Interop.swpublished;
using SwDxfExport.Core;
using SwDxfExport.SwAdapter2024;
using SwDxfExport.UI;

namespace SwDxfExport.Addin;

/// <summary>COM-class SolidWorks add-in. It owns the add-in lifetime.</summary>
[ComVisible(true)]
[Guid("3B94B87D-9E7D-45CD-8B05-3B3AE52F90E4")]
[ProgId("SwDxfExport.Addin")]
[ClassInterface(ClassInterfaceType.AutoDispatch)]
public sealed class Addin : ISwAddin
{
    private CommandRegistration? commands;
    private SolidWorksAdapter? adapter;
    private ExportWindowHost? windowHost;

    public bool ConnectToSW(object application, int cookie)
    {
        try
        {
            TraceLog.Current.Info($"Подключение SwDxfExport {TraceLog.Version}.");
            adapter = new SolidWorksAdapter(application, TraceLog.Current);

            windowHost = new ExportWindowHost(adapter, null);
            commands = new CommandRegistration(
                application,
                this,
                cookie,
                ExportWindow.WindowTitle,
                ExportWindow.CommandTitle,
                ExportWindow.AddinDescription,
                nameof(ShowExportWindow),
                nameof(EnableExportWindow),
                TraceLog.Current);
            return true;
        }
        catch (Exception error)
        {
            // Undoes whatever was created before the failure; the null-conditional disposals
            // tolerate fields that were never set.
            DisconnectFromSW();
            TraceLog.Current.Error("Не удалось подключить надстройку.", error);
            return false;
        }
    }

    public bool DisconnectFromSW()
    {
        try
        {
            // The nested finally blocks still dispose commands and the adapter if an earlier
            // Dispose throws; that exception then reaches the outer catch and the method returns
            // false.
            try
            {
                windowHost?.Dispose();
            }
            finally
            {
                try
                {
                    commands?.Dispose();
                }
                finally
                {
                    adapter?.Dispose();
                }
            }
            // The adapter is non-null only if a connection was made, so a repeated disconnect logs
            // nothing.
            if (adapter is not null)
                TraceLog.Current.Info("Надстройка отключена.");
            return true;
        }
        catch (Exception error)
        {
            TraceLog.Current.Error("Не удалось отключить надстройку.", error);
            return false;
        }
        finally
        {
            // Fields are cleared even on failure, so a later call does not dispose the same
            // objects again.
            commands = null;
            adapter = null;
            windowHost = null;
        }
    }

    /// <summary>
    /// Returns the same constant on every call, so the command's state never varies.
    /// </summary>
    public int EnableExportWindow() => 1;

    public void ShowExportWindow()
    {
        try
        {
            // Does nothing before connecting or after disconnecting; errors are logged rather than
            // passed back to the host.
            windowHost?.Show();
        }
        catch (Exception error)
        {
            TraceLog.Current.Error("Не удалось открыть окно экспорта.", error);
        }
    }

    [ComRegisterFunction]
    public static void Register(Type type)
    {
        // The "B" format wraps the GUID in braces, as in {3B94B87D-…}, which becomes the key name.
        string addinKey = type.GUID.ToString("B");

        // Registry64 selects the 64-bit view whatever the bitness of the registering process.
        using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var key = localMachine.CreateSubKey($@"SOFTWARE\SOLIDWORKS\AddIns\{addinKey}"))
        {
            key.SetValue(string.Empty, 0, RegistryValueKind.DWord);
            key.SetValue("Title", ExportWindow.WindowTitle, RegistryValueKind.String);
            key.SetValue("Description", ExportWindow.AddinDescription, RegistryValueKind.String);
        }

        using (var currentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
        using (var key = currentUser.CreateSubKey($@"Software\SOLIDWORKS\AddInsStartup\{addinKey}"))
        {
            // Writes the startup value only when none exists, keeping any value already set.
            if (key.GetValue(string.Empty) is null)
                key.SetValue(string.Empty, 0, RegistryValueKind.DWord);
        }
    }

    [ComUnregisterFunction]
    public static void Unregister(Type type)
    {
        string addinKey = type.GUID.ToString("B");
        // Passing false to DeleteSubKeyTree means a missing key is not an error.
        using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            localMachine.DeleteSubKeyTree($@"SOFTWARE\SOLIDWORKS\AddIns\{addinKey}", false);

        using (var currentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            currentUser.DeleteSubKeyTree($@"Software\SOLIDWORKS\AddInsStartup\{addinKey}", false);
    }
}
