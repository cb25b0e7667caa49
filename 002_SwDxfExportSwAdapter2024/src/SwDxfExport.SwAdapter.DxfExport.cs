/*
 * Exports one sheet-metal body's flat pattern to a DXF file while keeping the user's part and
 * session unchanged. ExportFlatPattern guards the call and turns expected failures into a Failed
 * result. ExportPosition validates the destination and writes first into a uniquely named folder
 * next to it, then moves the file into place. ExportToStaging copies the part to a temp folder,
 * opens and activates the copy, sets configuration, units and DXF options, and tries
 * SelectedFlatPatternExport before the IsolatedBodyExport fallback. Each temporary change pushes
 * an undo action onto a stack owned by RunWithCleanup, which runs the undo actions newest first.
 */
namespace SwDxfExport.SwAdapter2024;

using SwDxfExport.Core;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

public sealed partial class SolidWorksAdapter
{
    /// <summary>
    /// exportDepth is raised before the work, so context events caused by opening and closing the
    /// copy do not trigger refreshes. The finally lowers it and, at the outermost level, runs one
    /// refresh. Exceptions outside the filter, such as OperationCanceledException, propagate
    /// unchanged.
    /// </summary>
    public ExportItemResult ExportFlatPattern(
        ExportRequest request,
        CancellationToken cancellationToken)
    {
        VerifyThread();
        if (request is null) throw new ArgumentNullException(nameof(request));
        cancellationToken.ThrowIfCancellationRequested();
        exportDepth++;
        try { return ExportPosition(request, cancellationToken); }
        catch (Exception exception) when (exception is SwAdapterException or COMException or IOException
            or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // A restore failure is kept for RestoreState even though this item still returns a
            // Failed result normally, so the caller can learn that the session may be left
            // changed.
            if (exception is SwAdapterException adapterFailure && adapterFailure.IsRestoreFailure)
                exportRestoreFailure = adapterFailure;
            // The user message is chosen by exception type. For an IOException, the low 16 bits of
            // HResult are compared with the listed codes. ArgumentException and
            // NotSupportedException fall through to the last arm, about an invalid path.
            var diagnostic = exception switch
            {
                SwAdapterException adapter => adapter.Message,
                UnauthorizedAccessException => "Недостаточно прав для чтения модели или записи DXF.",
                IOException io when (io.HResult & 0xFFFF) == 112 => "На диске недостаточно места для экспорта DXF.",
                IOException io when (io.HResult & 0xFFFF) is 80 or 183 => "Файл DXF уже существует.",
                IOException io when (io.HResult & 0xFFFF) is 32 or 33 => "Файл модели или DXF занят другим процессом.",
                IOException => "Ошибка файловой операции при экспорте DXF.",
                COMException => "SOLIDWORKS не смог экспортировать развёртку.",
                _ => "Некорректный путь к модели или DXF.",
            };
            // DescribeFailure supplies the full technical text next to the short message.
            return new ExportItemResult(ExportItemStatus.Failed, diagnostic, null, DescribeFailure(exception));
        }
        finally
        {
            exportDepth--;
            if (exportDepth == 0)
                OnSwContextChanged();
        }
    }

    /// <summary>
    /// Puts an adapter exception's non-empty TechnicalDetails before its full ToString text; any
    /// other exception gives ToString alone.
    /// </summary>
    private static string DescribeFailure(Exception exception) => exception switch
    {
        SwAdapterException { TechnicalDetails: { Length: > 0 } details } =>
            details + Environment.NewLine + exception,
        _ => exception.ToString(),
    };

    private ExportItemResult ExportPosition(ExportRequest request, CancellationToken token)
    {
        // FileName must be a bare name. "sub\\a.dxf" fails because GetFileName returns "a.dxf",
        // which differs. The extension check ignores case, so "A.DXF" passes.
        if (request.FileName != Path.GetFileName(request.FileName)
            || !string.Equals(Path.GetExtension(request.FileName), ".dxf", StringComparison.OrdinalIgnoreCase))
            throw new SwAdapterException("Укажите имя файла с расширением DXF.");

        var destination = Path.GetFullPath(Path.Combine(
            request.DestinationFolder, request.FileName));
        var finalFolder = Path.GetDirectoryName(destination)!;
        if (!Directory.Exists(finalFolder))
            throw new SwAdapterException("Папка экспорта недоступна.", finalFolder);
        // Only an early check. If a file appears afterwards, the final File.Move still refuses to
        // overwrite it.
        if (!request.AllowOverwrite && File.Exists(destination))
            throw new SwAdapterException("Файл DXF уже существует.", destination);

        // The staging folder sits inside the destination folder, so the final Replace or Move
        // stays on one volume. The GUID name keeps concurrent exports apart.
        var stagedFolder = Path.Combine(finalFolder,
            ".swdxf-" + Guid.NewGuid().ToString("N"));
        var staged = Path.Combine(stagedFolder, "pattern.dxf");
        RunWithCleanup(cleanup =>
        {
            Directory.CreateDirectory(stagedFolder);
            // Registered right after creation, so the staging folder and anything left in it are
            // deleted on success and on failure alike.
            cleanup.Push(() => Directory.Delete(stagedFolder, true));
            ExportToStaging(request, staged, token);

            // Overwriting uses File.Replace with no backup file; otherwise File.Move is used.
            if (request.AllowOverwrite && File.Exists(destination))
                File.Replace(staged, destination, null);
            else
                File.Move(staged, destination);
        });
        return new ExportItemResult(ExportItemStatus.Success, null, destination);
    }

    /// <summary>
    /// Runs the whole export against a throwaway copy of the part in its own temp folder. Every
    /// session change it makes is undone by the cleanup stack in reverse order.
    /// </summary>
    private void ExportToStaging(ExportRequest request, string staged, CancellationToken token)
    {
        var key = request.Position.Key;
        // The copy is named after its unique folder, for example "SwDxfExport-<guid>.sldprt".
        // GetOpenDocumentByName and CloseCopy can then identify it without colliding with the open
        // source part.
        var work = Path.Combine(Path.GetTempPath(), "SwDxfExport-" + Guid.NewGuid().ToString("N"));
        var copyPath = Path.Combine(work, Path.GetFileName(work) + ".sldprt");
        RunWithCleanup(cleanup =>
        {
            Directory.CreateDirectory(work);
            // Pushed first, so it runs last, after the copy is closed and the preferences are
            // restored. The bend mapping file lives in this folder.
            cleanup.Push(() => Directory.Delete(work, true));
            // Captured before anything opens. Its release is pushed before its reactivation, so
            // reactivation runs first and the release afterwards.
            var originalActive = application.IActiveDoc2;
            cleanup.Push(() => Release(originalActive));
            if (originalActive is not null)
                cleanup.Push(() => RestoreActiveDocument(originalActive));

            token.ThrowIfCancellationRequested();
            CopyPart(key.FilePath, copyPath);
            // Sets SOLIDWORKS' working directory to the source part's folder while the copy is
            // open; skipped if that folder no longer exists.
            SetReferenceDirectory(key.FilePath, cleanup);
            token.ThrowIfCancellationRequested();
            ModelDoc2? copy = null;
            // The close is pushed before opening, so a copy that opened with errors is still
            // closed. The lambda reads copy when it runs, after the assignment.
            cleanup.Push(() => CloseCopy(copyPath, copy));
            int open = 0, warning = 0;
            copy = application.OpenDoc6(copyPath, (int)swDocumentTypes_e.swDocPART, 1, "", ref open, ref warning);
            // Any non-zero error code is a failure; warnings are only reported in the details.
            if (copy is null || open != 0)
                throw new SwAdapterException("Не удалось открыть временную копию детали.",
                    string.Format("OpenDoc6 errors={0}, warnings={1}, path={2}", open, warning, copyPath));
            // Rejects a returned document whose path differs from the copy's path or which is not
            // a part.
            if (!SamePath(copy.GetPathName(), copyPath)
                || copy is not PartDoc part)
                throw new SwAdapterException("SOLIDWORKS вернул другой документ при открытии копии.", copyPath);
            ActivateForExport(copy);

            // The configuration the copy opened in is restored before the copy is closed; the
            // export may switch away from it.
            var originalConfiguration = GetConfigurationName(copy);
            cleanup.Push(() => RestoreConfiguration(copy, originalConfiguration));
            ShowExportConfiguration(copy, key.Configuration);
            // Units are changed on the copy only and read back, so a setting that was silently
            // refused fails the export here.
            copy.LengthUnit = (int)swLengthUnit_e.swMM;
            if (copy.LengthUnit != (int)swLengthUnit_e.swMM)
                throw new SwAdapterException("Не удалось установить миллиметры для экспорта.");

            // These are session-wide user preferences; each change pushes its own undo action.
            ApplyDxfPreferences(request.IncludeBendLines, work, cleanup);
            token.ThrowIfCancellationRequested();
            var selectedExport = new SelectedFlatPatternExport(this);
            try
            {
                selectedExport.Export(copy, part, key.BodyName, staged, request.IncludeBendLines, token);
            }
            catch (Exception selectedFailure) when (selectedFailure is SwAdapterException or COMException)
            {
                // Cancellation is checked first, so a cancelled export never tries the fallback.
                // Partial output is deleted and the target configuration shown again, because the
                // fallback needs that configuration active.
                token.ThrowIfCancellationRequested();
                File.Delete(staged);
                ShowExportConfiguration(copy, key.Configuration);
                var fallback = new IsolatedBodyExport(selectedExport);
                try { fallback.Export(copy, part, key.BodyName, staged, request.IncludeBendLines, token); }
                catch (Exception isolatedFailure) when (
                    isolatedFailure is SwAdapterException or COMException)
                {
                    // If both strategies fail, the message comes from the fallback, or is generic
                    // for a COM error. The details describe the first failure, and the fallback's
                    // exception is passed along as well, so both causes survive.
                    throw new SwAdapterException(isolatedFailure is SwAdapterException adapterFailure
                        ? adapterFailure.Message : "SOLIDWORKS не смог экспортировать изолированное тело.",
                        DescribeFailure(selectedFailure), isolatedFailure);
                }
            }
        });
    }

    /// <summary>Copies SOLIDWORKS' current model state without forcing a save.</summary>
    private void CopyPart(string sourcePath, string copyPath)
    {
        // When the file exists and is either not open or open without unsaved changes, the file on
        // disk is copied. Otherwise the open document's in-memory state is saved as a copy, so the
        // export reflects what the user sees. A source that is neither on disk nor open fails.
        var source = application.GetOpenDocumentByName(sourcePath) as ModelDoc2;
        try
        {
            if (File.Exists(sourcePath)
                && (source is null || !source.GetSaveFlag()))
            {
            File.Copy(sourcePath, copyPath);
            // Clears attributes such as read-only inherited from the source, so the copy can be
            // opened and modified.
            File.SetAttributes(copyPath, FileAttributes.Normal);
            return;
            }

            if (source is null)
            throw new SwAdapterException("Исходный файл детали недоступен.", sourcePath);
            // Open documents are found by name, so the open document must also be a part with
            // exactly this path.
            if (source is not PartDoc || !SamePath(source.GetPathName(), sourcePath))
                throw new SwAdapterException("Не удалось однозначно определить исходную деталь.", sourcePath);

            RunWithCleanup(cleanup =>
            {
                var selection = (SelectionMgr)source.SelectionManager;
                cleanup.Push(() => Release(selection));
                var extension = (ModelDocExtension)source.Extension;
                cleanup.Push(() => Release(extension));
                // The source's selection list is suspended during the save; resuming it is pushed
                // as cleanup, so it runs even if the save fails.
                selection.SuspendSelectionList();
                cleanup.Push(() => selection.ResumeSelectionList2(false));
                int errors = 0;
                int warnings = 0;
                // Saves with the copy option, so the open document keeps its own path. Success
                // needs both a true return and errors == 0.
                if (!extension.SaveAs3(
                        copyPath,
                        (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                        (int)(swSaveAsOptions_e.swSaveAsOptions_Silent
                            | swSaveAsOptions_e.swSaveAsOptions_Copy
                            | swSaveAsOptions_e.swSaveAsOptions_AvoidRebuildOnSave),
                        null,
                        null,
                        ref errors,
                        ref warnings)
                    || errors != 0)
                    throw new SwAdapterException("Не удалось сохранить временную копию изменённой детали.",
                        string.Format("SaveAs3 errors={0}, warnings={1}", errors, warnings));
            });
        }
        finally { Release(source); }
    }

    /// <summary>
    /// Does nothing, and pushes nothing, when the source folder is missing. Otherwise the restore
    /// is pushed before the change, so a failed set still attempts to restore the original
    /// directory.
    /// </summary>
    private void SetReferenceDirectory(string sourcePath, Stack<Action> cleanup)
    {
        var directory = Path.GetDirectoryName(sourcePath);
        if (!Directory.Exists(directory)) return;
        var original = application.GetCurrentWorkingDirectory();
        cleanup.Push(() =>
        {
            if (!application.SetCurrentWorkingDirectory(original))
                throw new SwAdapterException("Не удалось восстановить рабочую папку SOLIDWORKS.", original);
        });
        if (!application.SetCurrentWorkingDirectory(directory!))
            throw new SwAdapterException("Не удалось установить рабочую папку исходной детали.", directory);
    }

    /// <summary>
    /// Plain case-insensitive comparison without normalisation. "C:\\A\\b.SLDPRT" matches
    /// "c:\\a\\B.sldprt", but a relative or differently spelled path does not.
    /// </summary>
    private static bool SamePath(string? first, string? second)
        => string.Equals(first, second, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Finds the copy by path instead of relying on copy, so it is closed even when the open call
    /// returned null or another document. Only a document whose path equals copyPath is closed.
    /// </summary>
    private void CloseCopy(string copyPath, ModelDoc2? copy)
    {
        var document = application.GetOpenDocumentByName(copyPath) as ModelDoc2;
        try
        {
            if (document is not null && SamePath(document.GetPathName(), copyPath))
                application.CloseDoc(document.GetTitle());
        }
        finally
        {
            Release(document);
            Release(copy);
        }
    }

    private void RestoreActiveDocument(ModelDoc2 originalActive)
    {
        var active = application.IActiveDoc2;
        try
        {
            // Reactivates the original only when another document is active; the temporary
            // reference is released in both cases.
            if (!IsSameDocument(originalActive, active))
                ActivateForExport(originalActive);
        }
        finally { Release(active); }
    }

    /// <summary>
    /// Activates by title without rebuilding. Success is judged by IsSameDocument on the returned
    /// document, not by the error code.
    /// </summary>
    private void ActivateForExport(ModelDoc2 model)
    {
        int errors = 0;
        var activated = application.ActivateDoc3(
            model.GetTitle(), false,
            (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref errors);
        try
        {
            if (!IsSameDocument(model, activated as ModelDoc2))
                throw new SwAdapterException("Не удалось активировать нужный документ SOLIDWORKS.",
                    string.Format("ActivateDoc3 errors={0}, title={1}", errors, model.GetTitle()));
        }
        finally { Release(activated); }
    }

    /// <summary>
    /// The same wrapper always matches. Otherwise both paths must be equal and non-empty, so an
    /// unsaved document matches only by reference.
    /// </summary>
    private static bool IsSameDocument(ModelDoc2 expected, ModelDoc2? actual)
    {
        if (ReferenceEquals(expected, actual)) return true;
        if (actual is null) return false;
        var expectedPath = expected.GetPathName();
        return !string.IsNullOrEmpty(expectedPath) && SamePath(expectedPath, actual.GetPathName());
    }

    /// <summary>
    /// Throws when the active configuration cannot be read; the manager and configuration are
    /// released either way.
    /// </summary>
    private static string GetConfigurationName(ModelDoc2 model)
    {
        var manager = (ConfigurationManager)model.ConfigurationManager;
        Configuration? configuration = null;
        try
        {
            configuration = (Configuration?)manager?.ActiveConfiguration;
            return configuration?.Name
                ?? throw new SwAdapterException("Не удалось прочитать активную конфигурацию SOLIDWORKS.");
        }
        finally
        {
            Release(configuration);
            Release(manager);
        }
    }

    /// <summary>
    /// Does nothing when the target is already active. Otherwise the switch must both report
    /// success and read back as the target.
    /// </summary>
    private static void ShowExportConfiguration(ModelDoc2 copy, string configuration)
    {
        if (GetConfigurationName(copy) == configuration) return;
        if (!copy.ShowConfiguration2(configuration) || GetConfigurationName(copy) != configuration)
            throw new SwAdapterException("Конфигурация «" + configuration + "» недоступна во временной копии.");
    }

    /// <summary>
    /// Clears any selection left by the export before switching back. It does nothing if the
    /// original configuration is already active.
    /// </summary>
    private static void RestoreConfiguration(ModelDoc2 copy, string original)
    {
        copy.ClearSelection2(true);
        if (GetConfigurationName(copy) != original && !copy.ShowConfiguration2(original))
            throw new SwAdapterException("Не удалось восстановить конфигурацию временной детали.", original);
    }

    /// <summary>
    /// Runs operation with a new undo stack and then, whatever happened, pops and runs every pushed
    /// action, newest first, even when some of them throw. If any undo fails, a SwAdapterException
    /// marked IsRestoreFailure replaces the outcome. Its AggregateException holds the operation's
    /// own exception first, if there was one, then the cleanup failures. For example, a COM export
    /// failure plus a failed working-directory restore gives an aggregate of two.
    /// </summary>
    private static void RunWithCleanup(Action<Stack<Action>> operation)
    {
        var cleanup = new Stack<Action>();
        Exception? primary = null;
        try { operation(cleanup); }
        catch (Exception exception) { primary = exception; throw; }
        finally
        {
            var cleanupFailures = new List<Exception>();
            while (cleanup.Count > 0)
            {
                try { cleanup.Pop()(); }
                catch (Exception cleanupFailure) { cleanupFailures.Add(cleanupFailure); }
            }
            if (cleanupFailures.Count > 0)
            {
                if (primary is not null) cleanupFailures.Insert(0, primary);
                throw new SwAdapterException("Не удалось полностью восстановить состояние после экспорта.",
                    null, new AggregateException(cleanupFailures))
                { IsRestoreFailure = true };
            }
        }
    }

    /// <summary>
    /// Finds exactly one sheet-metal solid body with the given name and calls action while all body
    /// references are still alive. Zero or several matches throw. All bodies are released
    /// afterwards, so action must not keep the body. requireOnlyBody also demands that the part
    /// hold a single solid body.
    /// </summary>
    private static T ReadTargetBody<T>(
        SolidWorks.Interop.sldworks.PartDoc part,
        string name,
        bool requireOnlyBody,
        Func<SolidWorks.Interop.sldworks.Body2, T> action)
    {
        var raw = part.GetBodies2((int)swBodyType_e.swSolidBody, false) as object[] ?? [];
        try
        {
            var matches = raw.OfType<SolidWorks.Interop.sldworks.Body2>()
                .Where(body => body.Name == name && body.IsSheetMetal()).ToArray();
            if (matches.Length != 1 || (requireOnlyBody && raw.Length != 1))
                throw new SwAdapterException("Не удалось однозначно определить листовое тело «" + name + "».");
            return action(matches[0]);
        }
        finally { foreach (var value in raw) Release(value); }
    }

}
