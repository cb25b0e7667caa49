/*
 * Reads and writes export settings as a versioned JSON file, by default under the user's
 * application data folder. Every load and save runs inside a named system mutex derived from the
 * file's full path, so processes using the same path take turns. Load parses the file into a
 * JObject, checks the schema version, then reads each known key with a type check. It falls back
 * to a default ExportSettings on a missing file, a read failure, an unsupported version or
 * malformed JSON, and moves malformed files aside first. Save writes the whole document to a
 * unique temporary file, flushes it to disk, then swaps it into place.
 */
using System;
using System.IO;
using System.Resources;
using System.Threading;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SwDxfExport.Core
{
    /// <summary>
    /// Atomically stores settings as JSON and falls back to defaults
    /// whenever the file is missing, unreadable or newer than this add-in.
    /// </summary>
    public sealed class JsonSettingsStore
    {
        /// <summary>
        /// Written into every saved document and the only version Load accepts; any other positive
        /// version gives defaults with a warning instead of a parse.
        /// </summary>
        private const int CurrentSchemaVersion = 1;
        /// <summary>
        /// Warning formats keyed by the names passed to Warn; each format receives the settings
        /// file path as its {0} argument.
        /// </summary>
        private static readonly ResourceManager Strings = new ResourceManager(
            "SwDxfExport.Core.SettingsStrings",
            typeof(JsonSettingsStore).Assembly);
        private readonly ILog log;
        /// <summary>
        /// Mutex name shared by every store whose settings path resolves to the same full path,
        /// ignoring letter case.
        /// </summary>
        private readonly string mutexName;

        /// <exception cref="ArgumentNullException"><paramref name="log"/> is <see langword="null"/>.</exception>
        public JsonSettingsStore(ILog log, string appDataFolder = null)
        {
            this.log = log ?? throw new ArgumentNullException(nameof(log));
            var root = appDataFolder
                ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // With no folder given, the file is ApplicationData\SwDxfExport\settings.json.
            FilePath = Path.Combine(root, "SwDxfExport", "settings.json");

            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                // The full path is upper-cased before hashing, so paths differing only in case map
                // to one mutex. Hashing turns any path into 32 bytes, which BitConverter writes as
                // 64 hex digits with 31 dashes, so the name after the prefix is always 95
                // characters long.
                var encodedPath = System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(FilePath).ToUpperInvariant());
                mutexName = "SwDxfExport.Settings." + BitConverter.ToString(sha256.ComputeHash(encodedPath));
            }
        }

        /// <summary>Final JSON settings file path.</summary>
        public string FilePath { get; }

        /// <summary>Returns stored settings or safe defaults when no supported settings can be restored.</summary>
        public ExportSettings Load()
        {
            // The lock is held across the whole read, the parse and any backup of a corrupt file.
            return WithFileLock(LoadCore);
        }

        private ExportSettings LoadCore()
        {
            try
            {
                // Nesting deeper than 16 levels throws a JsonReaderException, which is a
                // JsonException and is handled below as a corrupt file.
                var serializer = JsonSerializer.Create(new JsonSerializerSettings { MaxDepth = 16 });
                // The whole file is read into memory first; a missing file or folder surfaces here
                // as FileNotFoundException or DirectoryNotFoundException.
                using (var reader = new JsonTextReader(new StringReader(File.ReadAllText(FilePath))))
                {
                    // Any token after the root object, such as a second object, raises a
                    // JsonException, so a file with trailing content counts as corrupt.
                    serializer.CheckAdditionalContent = true;
                    // Keeps date-like strings as plain String tokens, so a folder or template that
                    // looks like a date still passes the String type check in ReadValue.
                    reader.DateParseHandling = DateParseHandling.None;
                    var document = serializer.Deserialize<JObject>(reader);
                    // If the root deserializes to null, the null-conditional leaves versionToken
                    // null and the check below rejects the file.
                    var versionToken = document?["schemaVersion"];
                    // Only a positive JSON integer passes: 1.0, "1", 0 and -3 all throw and are
                    // handled as corrupt, and an integer too large for int fails TryParse the same
                    // way.
                    if (versionToken == null || versionToken.Type != JTokenType.Integer
                        || !int.TryParse(versionToken.ToString(), out var version) || version <= 0)
                    {
                        throw new JsonSerializationException("Missing or invalid settings schema version.");
                    }

                    // A valid but different version, e.g. 2, leaves the file untouched and returns
                    // defaults, while a corrupt file is moved aside.
                    if (version != CurrentSchemaVersion)
                    {
                        Warn("UnsupportedVersion", version.ToString());
                        return new ExportSettings();
                    }

                    // Each key is optional, and an absent key takes the same default as the
                    // ExportSettings constructor. A present key of the wrong JSON type throws and
                    // makes the whole file corrupt, including a JSON null for a string key, whose
                    // token type is Null.
                    return new ExportSettings(
                        ReadValue(document, "destinationFolder", JTokenType.String, ""),
                        ReadValue(document, "fileNameTemplate", JTokenType.String,
                            ExportSettings.DefaultFileNameTemplate),
                        ReadValue(document, "includeBendLines", JTokenType.Boolean, false),
                        ReadValue(document, "autoOpenReport", JTokenType.Boolean, true),
                        ReadValue(document, "fileNameSeparator", JTokenType.String, ExportSettings.DefaultFileNameSeparator),
                        ReadValue(document, "showThumbnails", JTokenType.Boolean, false));
                }
            }
            catch (Exception exception) when (exception is FileNotFoundException
                                               || exception is DirectoryNotFoundException)
            {
                // A missing file or folder only logs a warning and returns defaults.
                Warn("Missing", exception.Message);
            }
            catch (JsonException exception)
            {
                Warn("Corrupt", exception.Message);
                // Runs while the mutex is still held, so no save from another process can replace
                // the file between the failed parse and the move.
                BackupCorruptFile();
            }
            catch (Exception exception) when (exception is IOException
                                               || exception is UnauthorizedAccessException)
            {
                // Read failures such as a locked or inaccessible file leave the file where it is.
                Warn("ReadFailed", exception.Message);
            }

            // Reached only after one of the handled failures above.
            return new ExportSettings();
        }

        /// <summary>Persists <paramref name="settings"/> atomically and flushes them to disk.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="settings"/> is <see langword="null"/>.</exception>
        /// <exception cref="UnauthorizedAccessException">The process cannot write to the settings file.</exception>
        /// <exception cref="IOException">The settings file or destination directory cannot be replaced.</exception>
        public void Save(ExportSettings settings)
        {
            // Checked before taking the lock, so a null argument never waits on the mutex.
            if (settings == null) throw new ArgumentNullException(nameof(settings));

            // The lambda returns a dummy value only because WithFileLock is generic over a result
            // type.
            WithFileLock(() =>
            {
                SaveCore(settings);
                return true;
            });
        }

        private void SaveCore(ExportSettings settings)
        {
            // Creates the settings folder on first save and does nothing if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // The temporary file sits beside the target, so the replace or move stays in one
            // folder. The GUID keeps concurrent writers apart, and CreateNew fails rather than
            // reuse an existing file.
            var temporaryPath = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // Every field is written each time, so keys not listed here do not survive a save.
            var document = new JObject
            {
                ["schemaVersion"] = CurrentSchemaVersion,
                ["destinationFolder"] = settings.DestinationFolder,
                ["fileNameTemplate"] = settings.FileNameTemplate,
                ["fileNameSeparator"] = settings.FileNameSeparator,
                ["includeBendLines"] = settings.IncludeBendLines,
                ["autoOpenReport"] = settings.AutoOpenReport,
                ["showThumbnails"] = settings.ShowThumbnails
            };

            try
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(document.ToString(Formatting.Indented));
                using (var stream = new FileStream(
                    temporaryPath, FileMode.CreateNew, FileAccess.Write))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the bytes through the operating system cache to disk
                    // before the swap.
                    stream.Flush(true);
                }

                // File.Replace needs an existing target, so the first save uses File.Move instead.
                if (File.Exists(FilePath))
                {
                    // A null backup name means the previous contents are not kept.
                    File.Replace(temporaryPath, FilePath, null);
                }
                else
                {
                    File.Move(temporaryPath, FilePath);
                }
            }
            finally
            {
                // After a successful replace or move the temporary file is gone and File.Delete
                // does nothing; after a failure it removes the partial file, and the original
                // exception still reaches the caller of Save.
                File.Delete(temporaryPath);
            }
        }

        private void BackupCorruptFile()
        {
            try
            {
                var backup = FilePath + ".bak";
                try
                {
                    // The file is moved rather than deleted, so its content stays on disk.
                    File.Move(FilePath, backup);
                }
                catch (IOException) when (File.Exists(backup))
                {
                    // Keep the existing backup and store the new corrupt file under a unique name.
                    File.Move(FilePath, FilePath + "." + Guid.NewGuid().ToString("N") + ".bak");
                }
            }
            catch (Exception exception) when (exception is IOException
                                               || exception is UnauthorizedAccessException)
            {
                // A failed backup is only logged; Load still returns defaults and the unreadable
                // file stays in place.
                Warn("BackupFailed", exception.Message);
            }
        }

        private void Warn(string resource, string details)
        {
            // The resource format gets the file path, and the exception message or version goes to
            // the log as a separate detail argument.
            log.Warning(string.Format(Strings.GetString(resource), FilePath), details);
        }

        private static T ReadValue<T>(
            JObject document,
            string key,
            JTokenType type,
            T defaultValue)
        {
            // The JObject indexer returns null for a missing key, so an absent key yields the
            // default.
            var value = document[key];
            if (value == null) return defaultValue;

            if (value.Type != type)
            {
                throw new JsonSerializationException("Invalid value for " + key + ".");
            }

            // Value<T> converts the already type-checked token, e.g. a Boolean token to bool.
            return value.Value<T>();
        }

        private T WithFileLock<T>(Func<T> operation)
        {
            // The mutex is opened without initial ownership, and the shared name makes each load
            // or save wait for any other one on the same file.
            using (var mutex = new Mutex(false, mutexName))
            {
                try
                {
                    // Waits with no timeout.
                    mutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                    // The previous owner died while holding the lock; ownership passes to this thread.
                }

                try
                {
                    return operation();
                }
                finally
                {
                    // Released in finally, so an exception from the operation still frees the lock
                    // before the Mutex is disposed.
                    mutex.ReleaseMutex();
                }
            }
        }
    }
}
