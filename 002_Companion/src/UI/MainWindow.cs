/*
 * Shows a window that lists the access keys held by SecretManager, lets the user create and revoke
 * them, and gathers recent logs into a zip on the desktop. The constructor loads existing keys
 * through ShowKey and registers OnKeyChange and OnKeyCreated with SecretManager; both handlers
 * post their work to the UI thread. m_timestamps maps each key name to its "Used" cell, so a
 * change callback updates that cell in place instead of rebuilding the row. Log generation runs
 * PerformLogfileGeneration on a worker task, while m_lockLogs guards the button state so a click
 * during a run starts nothing. Closing the window only hides it.
 */
using System;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

using Harmony.Grounds;
using FS = Harmony.Grounds.FileSystem;
using Harmony.Grounds.Tools;

using Companion.UI.Component;

using static Companion.UI.Resources;

using Avalonia.Layout;
using Avalonia.Media;
using System.Collections.Generic;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace Companion.UI
{
    public sealed class MainWindow : Window, IDisposable
    {
        private readonly string                        m_endpoint;
        /// <summary>
        /// Guards the log button's Content and IsEnabled, which both the click handler and the code
        /// run after generation change; it is released in Dispose.
        /// </summary>
        private readonly SingleLock                    m_lockLogs;
        private readonly UITable                       m_availableKeys;
        /// <summary>
        /// Shown in place of the table while the table has no rows.
        /// </summary>
        private readonly TextBlock                     m_noKeyBlock;
        /// <summary>
        /// Maps a key name to the TextBlock in its "Used" column; the indexer overwrites, so if two
        /// keys share a name, only the last one shown gets updates.
        /// </summary>
        private readonly Dictionary<string, TextBlock> m_timestamps;

        public MainWindow(string URI)
        {
            // Shared left inset for headings, the description, the empty text and the endpoint
            // input, so they line up.
            double margin = 15.0;

            m_endpoint = URI;
            m_lockLogs = new SingleLock();
            Title      = "Waters MassLynx Web API";
            Width      = 800;
            Height     = 480;

            m_timestamps = new Dictionary<string, TextBlock>();
            Classes.Add("app-window");

            Button create = new Button()
            {
                Classes             = { "success", "font-regular" },
                Content             = "Create new API key",
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin              = new Thickness(5),
                Width               = 165,
                MaxWidth            = 165,
                Height              = 35,
            };
            create.Click += OnCreate;

            m_noKeyBlock = new TextBlock()
            {
                Classes           = { "muted" },
                Text              = "There are no API keys yet",
                VerticalAlignment = VerticalAlignment.Top,
                Margin            = new Thickness(margin, 10, 0, 0),
                Height            = 190
            };

            // Column widths derive from Width, so Width must be set above; with 800 they are 208,
            // 240, 80, 80 and 120, which sum to 728.
            m_availableKeys = new UITable(150, new string[] { "Name", "Access Key", "Created", "Used", string.Empty }, new double[] { 0.260 * Width, 0.300 * Width, 0.100 * Width, 0.100 * Width, 0.150 * Width })
            {
                Margin = new Thickness(0, 0, 10, 10)
            };
            // If GetKeys yields no value, UnpackOr supplies an empty list, so the window opens
            // with no rows and the empty-state text.
            SecretManager.Instance.GetKeys().UnpackOr(new List<ApiKey>()).ForEach(key => { ShowKey(key); });
            // Registered after the initial load; the handlers post through Dispatcher.UIThread, so
            // they can be called off the UI thread.
            SecretManager.Instance.AddOnChangeCallback(OnKeyChange);
            SecretManager.Instance.AddOnCreateCallback(OnKeyCreated);

            IconButton logsButton = new IconButton(IconDownload, "Generate Logfiles")
            {
                Classes = { "tertiary" },
                Margin  = new Thickness(margin, 5, 5, 5)
            };
            logsButton.Click += GenerateLogfiles;

            // Needed even though ShowKey also calls it, because ShowKey never runs when no key was
            // loaded and the empty text would otherwise stay in its default state.
            ToggleTableVisibility();
            Content = new StackPanel()
            {
                Orientation         = Orientation.Vertical,
                Margin              = new Thickness(10),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Children            =
                {
                    new StackPanel()
                    {
                        Orientation       = Orientation.Horizontal,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin            = new Thickness(0, 0, 0, 10),
                        Children          =
                        {
                            new TextBlock()
                            {
                                Classes           = { "bold", "font-large" },
                                Text              = "MassLynx Web API keys",
                                VerticalAlignment = VerticalAlignment.Center,
                                HorizontalAlignment = HorizontalAlignment.Left,
                                Margin            = new Thickness(margin, 0, 25, 0)
                            },
                            create
                        }
                    },

                    new FormattedString("Access keys allow you to connect this software to external applications.[br]These tokens should be treated like passwords.")
                    {
                        Margin = new Thickness(margin, 0, 0, 10)
                    },
                    m_availableKeys,
                    m_noKeyBlock,

                    new StackPanel()
                    {
                        Orientation       = Orientation.Horizontal,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin            = new Thickness(0, 10, 0, 0),
                        Children          =
                        {
                            new TextBlock()
                            {
                                Classes             = { "bold", "font-large" },
                                Text                = "Global Information",
                                VerticalAlignment   = VerticalAlignment.Center,
                                HorizontalAlignment = HorizontalAlignment.Left,
                                Margin              = new Thickness(margin, 0, 25, 10)
                            },
                            logsButton
                        }
                    },

                    new CopiableInput("Web API endpoint", m_endpoint, 400)
                    {
                        Margin = new Thickness(margin, 0, 0, 0)
                    },

                }
            };

            // Replaces normal closing with hiding; see OnClosing.
            Closing += OnClosing;
        }

        /// <summary>
        /// Shows either the table or the "no keys" text, never both; it is called after every row
        /// is added or deleted.
        /// </summary>
        private void ToggleTableVisibility()
        {
            // Check if there are some keys in the table
            if (m_availableKeys.IsEmpty())
            {
                m_availableKeys.IsVisible = false;
                m_noKeyBlock.IsVisible    = true;
            }
            else
            {
                m_availableKeys.IsVisible = true;
                m_noKeyBlock.IsVisible    = false;
            }
        }

        /// <summary>
        /// Adds one row for key and wires its Revoke button; the click handler captures row, which
        /// is exactly what DeleteRow later removes.
        /// </summary>
        private void ShowKey(ApiKey key)
        {
            Button revoke = new Button()
            {
                Content             = "Revoke",
                Classes             = { "tertiary", "fg-danger" },
                Width               = 80,
                HorizontalAlignment = HorizontalAlignment.Center,
            };

            // Kept by name so OnKeyChange can rewrite only this cell when the last-use time
            // changes.
            m_timestamps[key.Name] = new TextBlock()
            {
                VerticalAlignment = VerticalAlignment.Center,
                Text              = key.LastUsageTimestamp,
                FontSize          = 12,
                TextWrapping      = Avalonia.Media.TextWrapping.Wrap
            };

            StackPanel row = m_availableKeys.AddRow
            (
                new TextBlock()
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Text              = key.Name,
                    Classes           = { "bold" }
                },
                new TextBlock()
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Text              = key.AccessKey,
                    FontSize          = 12
                },
                new TextBlock()
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Text              = key.Creationtimestamp,
                    FontSize          = 12,
                    TextWrapping      = Avalonia.Media.TextWrapping.Wrap
                },
                m_timestamps[key.Name],
                revoke
            );

            // Assign behavior to this row
            revoke.Click += async (_, _) =>
            {
                // Simplify the name to not overflow the MessageBox (if necessary only, so we can see if the name is really displayed !)
                string simplified = key.Name;
                // A name of 60 characters becomes its first 47 characters plus "..." plus its last
                // 5, which is 55 characters; names of 50 or fewer are shown whole.
                if (key.Name.Length > 50)
                {
                    simplified = key.Name.Substring(0, 47) + "..." + key.Name.Substring(key.Name.Length - 5);
                }

                // Display a warning minibox window to make sure the user want that
                ConfirmationWindow box = new ConfirmationWindow
                (
                    "Confirm revocation",
                    $"Are you sure you want to revoke the key [b]{simplified}[/b] ?[br][br]All application using it for communication will forever be prevented to communicate with the API."
                );
                // The && short-circuits: RevokeKey runs only after the user confirms, and the row
                // stays when revocation does not report Ok.
                if (await box.ShowDialog<bool>(this) && SecretManager.Instance.RevokeKey(key.Name).Ok())
                {
                    m_availableKeys.DeleteRow(row);
                    ToggleTableVisibility();
                }
            };
            ToggleTableVisibility();
        }

        public void Dispose()
        {
            m_lockLogs.Dispose();
        }

        /// <summary>
        /// Cancelling keeps the window, its rows and its SecretManager callbacks alive, so showing
        /// it again restores the same state.
        /// </summary>
        private void OnClosing(object sender, WindowClosingEventArgs arguments)
        {
            arguments.Cancel = true;
            Hide();
        }

        /// <summary>
        /// Writes m_endpoint to this window's clipboard and relabels the sender button; it does
        /// nothing when there is no clipboard or the sender is not a Button.
        /// </summary>
        [AsyncVoidMethod]
        private async void CopyEndpointToClipboard(object sender, RoutedEventArgs arguments)
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null && sender is Button button)
            {
                await clipboard.SetTextAsync(m_endpoint);
                button.Content = "Copied !";
            }
        }

        /// <summary>
        /// Builds a folder named logs_&lt;date&gt; in the shared folder, copies today's app log
        /// into it, adds up to seven earlier days, asks the service to add its own logs there, and
        /// then zips the folder to the desktop. Each failure is logged; an earlier day's log that
        /// fails is left out, and any other failure skips every step after it.
        /// </summary>
        private async Task PerformLogfileGeneration()
        {
            Result<_> result;

            // Create the temporary dumping folder
            DateTime date = DateTime.Now;
            // The yyyy-MM-dd text is also what older log paths are derived from below, by
            // replacing it inside Logger.Path.
            string timestamp = date.ToString("yyyy-MM-dd");
            FS.Folder target = new FS.Folder(ApplicationRegistry.GetSharedFolder().Path + $"/logs_{timestamp}");
            // A folder left from an earlier run on the same day is removed first; if removal
            // fails, only a warning is logged and Create still runs on the old folder.
            if (target.Exists())
            {
                result = target.ForceDelete();
                if (result.Err())
                {
                    Logger.WRN($"Failure in deleting the shared logfile folder, it may contains unwanted data: {result}");
                }
            }

            result = target.Create();
            if (result.Ok())
            {
                // Generating logfiles and copying them into the target folder
                string currentLog = Logger.Path;
                FS.File sourceLog = new FS.File(currentLog);
                // If no base name can be taken, the copy falls back to <date>_app.log.
                FS.File targetLog = new FS.File(target.Path + "/" + sourceLog.Basename().UnpackOr(timestamp + "_app.log"));
                result = sourceLog.Copy(targetLog);
                if (result.Ok())
                {
                    // Copy the 7 previous days of logfiles
                    for (int day = 0; day < 7; ++day)
                    {
                        // The offset is -day - 1, so day 0 gives yesterday and day 6 gives
                        // seven days ago.
                        date = DateTime.Now;
                        date = date.AddDays(-day - 1);
                        string olderTimestamp = date.ToString("yyyy-MM-dd");
                        // The path for the older day only differs from today's when Logger.Path
                        // contains today's yyyy-MM-dd text.
                        sourceLog = new FS.File(currentLog.Replace(timestamp, olderTimestamp));
                        if (sourceLog.Exists())
                        {
                            // Apply hardcompression on the source file into the target file, no need to compress them subsequently
                            targetLog = new FS.File(target.Path + "/" + sourceLog.Basename().UnpackOr(olderTimestamp + "_app.log") + ".gz");
                            // A plain older log is written straight to .gz, so the archive step
                            // does not need to recompress it.
                            result = sourceLog.Compress(targetLog, false);
                            if (result.Err())
                            {
                                Logger.ERR($"Failure in compressing the logfile [{sourceLog.Path}] into [{targetLog.Path}]: {result}");
                            }
                        }
                        else
                        {
                            // When the plain file is missing, an already compressed .gz log for
                            // that day is copied unchanged.
                            sourceLog = new FS.File(currentLog.Replace(timestamp, olderTimestamp) + ".gz");
                            if (sourceLog.Exists())
                            {
                                targetLog = new FS.File(target.Path + "/" + sourceLog.Basename().UnpackOr(olderTimestamp + "_app.log") + ".gz");
                                result = sourceLog.Copy(targetLog);
                                if (result.Err())
                                {
                                    Logger.ERR($"Failure in copying the logfile [{sourceLog.Path}] into [{targetLog.Path}]: {result}");
                                }
                            }
                        }
                    }

                    // Ask service to act as proxy to grab the Masslynx logfiles
                    Result<ServiceReply<SharedErrors.Error>> reply = await WebAPI.Instance.SendToService<SharedErrors.Error>
                    (
                        new SharedPayloads.ServiceRequest
                        {
                            Type = "dumpLogfiles",
                            Content = target.Path
                        }
                    );
                    // All three must hold: the request returned a value, the service reports
                    // success, and its payload carries code 200. Anything else skips the zip.
                    if (reply.Ok() && reply.Value.WasSuccessful() && reply.Value.GetData().Value.Code == 200)
                    {
                        // Compress into a ZIP file in Desktop
                        FS.File output = new FS.File(FS.Folder.DESKTOP.Path + "/" + $"logs_{timestamp}.log.zip");
                        // Delete runs only when an archive of the same name already exists, and
                        // result then holds its outcome for the error below.
                        if (!output.Exists() || (result = output.Delete()).Ok())
                        {
                            // The dump folder is left in place afterwards; the next run on the
                            // same day deletes it at the start.
                            result = target.Compress(output, true);
                            if (result.Err())
                            {
                                Logger.ERR($"Failure in compressing the logfile folder into a .zip archive: {result}");
                            }
                        }
                        else
                        {
                            Logger.ERR($"Compressed file already exists and failed to be deleted: {result}");
                        }
                    }
                    else
                    {
                        Logger.ERR($"Failure from the service for the logfile generation: {reply}");
                    }
                }
                else
                {
                    // sourceLog and targetLog still refer to today's log here, because the loop has
                    // not run.
                    Logger.ERR($"Failure in copying the application's logfile from [{sourceLog.Path}] into [{targetLog.Path}]: {result}");
                }
            }
            else
            {
                Logger.ERR($"Failure while generating the logfiles dump folder at [{target.Path}]: {result}");
            }
        }

        /// <summary>
        /// Task.Run unwraps the Task that the lambda returns, so the await lasts for the whole
        /// generation; only then is the saved content restored and the button re-enabled under
        /// m_lockLogs.
        /// </summary>
        private async Task GenerateLogfilesAsync(Button button, object buttonContent)
        { 
            await Task.Run(() =>
            {
                return PerformLogfileGeneration();
            });

            using (new ScopeLock(m_lockLogs))
            {
                button.Content   = buttonContent;
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// The check and the swap to "Generating..." happen together under the lock, and start
        /// carries the decision out of it, so the lock is not held while generation runs.
        /// </summary>
        private void GenerateLogfiles(object sender, RoutedEventArgs arguments)
        {
            if (sender is Button button)
            {
                bool start = false;
                // The original label is saved here so GenerateLogfilesAsync can put it back.
                object buttonContent = button.Content;

                // Critical section for the content edit of the current button
                using (new ScopeLock(m_lockLogs))
                {
                    if (button.IsEnabled)
                    {
                        button.Content   = "Generating...";
                        button.IsEnabled = false;
                        start            = true;
                    }
                }

                if (start)
                {
                    // This call is not awaited: the handler returns at once, and the button is
                    // restored when the task completes.
                    GenerateLogfilesAsync(button, buttonContent);
                }
            }
        }
        
        /// <summary>
        /// The key the dialog returns is discarded; rows are only added by ShowKey, which runs at
        /// startup and from OnKeyCreated.
        /// </summary>
        [AsyncVoidMethod]
        private async void OnCreate(object sender, RoutedEventArgs arguments)
        {
            await new KeyCreationWindow().ShowDialog<ApiKey>(this);
        }

        private void OnKeyChange(ApiKey key)
        {
            // A key with no cell in m_timestamps, meaning it was never shown here, is ignored. The
            // cells are looked up on the UI thread, where ShowKey adds them.
            Dispatcher.UIThread.Post(() =>
            {
                if (m_timestamps.TryGetValue(key.Name, out var cell))
                {
                    cell.Text = key.LastUsageTimestamp;
                }
            });
        }

        private void OnKeyCreated(ApiKey key)
        {
            // ShowKey creates and changes controls, so the call is posted to the UI thread.
            Dispatcher.UIThread.Post(() => { ShowKey(key); });
        }
    }
}
