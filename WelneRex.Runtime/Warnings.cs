/*
 * Shows the first-run notice once, wraps dialog text and keeps the player's yes answers for
 * Workshop mods. Both memories are files in Bootstrap.OwnFolder: a marker whose existence means
 * the notice was shown, and a text file with one UGCIdentity per line. Confirmed reads that file
 * into a set on every check, ConfirmWorkshopMod appends to it before running onYes, and
 * WorkshopModConfirmed tests membership.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WelneRex
{
    /// <summary>
    /// What the player is told about C# mods, and the Workshop mods the player said yes to. Both are
    /// remembered beside the runtime, so they are asked once per install.
    /// </summary>
    internal static class Warnings
    {
        /// <summary>
        /// Only the file's existence is tested. The timestamp written into it is never read here.
        /// </summary>
        private const string NoticeShownFile = "first-run-notice-shown";
        private const string ConfirmedFile = "confirmed-workshop-mods.txt";

        internal const string FirstRunNotice =
            "WelneRex runs C# mods. A C# mod is a program: it can do anything any program on your computer can, including reading and changing your files. Only use C# mods from people you trust.";

        internal const string WorkshopNotice =
            "This Workshop mod runs C# code. A C# mod can do anything any program on your computer can. Only turn it on if you trust its author.";

        internal static void ShowFirstRunNotice()
        {
            try
            {
                string marker = Path.Combine(Bootstrap.OwnFolder, NoticeShownFile);
                if (File.Exists(marker))
                {
                    return;
                }
                DialogBoxManager.Notification(Wrap(FirstRunNotice, 80));
                // The marker is written after the dialog opens, so if Notification throws, no
                // marker is left and the notice comes again next run.
                File.WriteAllText(marker, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            catch (Exception e)
            {
                // Any failure, including an unwritable folder, is only logged, and the notice may
                // then appear on every start.
                Log.Warn("could not show the first-run notice: " + e.Message);
            }
        }

        /// <summary>
        /// Breaks text into lines of at most width characters at spaces; a word longer than width
        /// stands on its own line. Existing line breaks stay.
        /// </summary>
        internal static string Wrap(string text, int width)
        {
            StringBuilder wrapped = new StringBuilder();
            // Null text wraps to an empty result. Each \n starts a new paragraph whose line length
            // counts from zero.
            foreach (string paragraph in (text ?? "").Split('\n'))
            {
                if (wrapped.Length > 0)
                {
                    wrapped.Append('\n');
                }
                int lineLength = 0;
                // RemoveEmptyEntries treats a run of spaces as one break, so extra spaces don't
                // survive wrapping.
                foreach (string word in paragraph.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // With width 10, "aaa bbbb cc" fills "aaa bbbb" to 8 characters, and since 8 +
                    // 1 + 2 = 11 > 10, "cc" goes on a new line. The lineLength > 0 test lets an
                    // overlong word open a line on its own.
                    if (lineLength > 0 && lineLength + 1 + word.Length > width)
                    {
                        wrapped.Append('\n');
                        lineLength = 0;
                    }
                    else if (lineLength > 0)
                    {
                        wrapped.Append(' ');
                        lineLength++;
                    }
                    wrapped.Append(word);
                    lineLength += word.Length;
                }
            }
            return wrapped.ToString();
        }

        internal static bool WorkshopModConfirmed(ModMetaData meta)
        {
            // The file is read anew on every call, so a yes given during this session counts at
            // once.
            return Confirmed().Contains(meta.UGCIdentity ?? "");
        }

        /// <summary>
        /// Asks the player; a yes is remembered, then onYes runs.
        /// </summary>
        internal static void ConfirmWorkshopMod(ModMetaData meta, Action onYes)
        {
            // Both buttons close the dialog, and only the second has an action.
            DialogBoxManager.Dialog(Wrap("<b>" + meta.Name + "</b>\n" + WorkshopNotice, 80),
                new DialogButton("Cancel", true),
                new DialogButton("Turn it on", true, () =>
                {
                    try
                    {
                        // If the write fails, it is only logged and onYes still runs, so the mod
                        // turns on but will be asked about again.
                        File.AppendAllText(Path.Combine(Bootstrap.OwnFolder, ConfirmedFile), meta.UGCIdentity + "\n");
                    }
                    catch (Exception e)
                    {
                        Log.Warn("could not remember the Workshop mod " + meta.Name + ": " + e.Message);
                    }
                    onYes();
                }));
        }

        private static HashSet<string> Confirmed()
        {
            string path = Path.Combine(Bootstrap.OwnFolder, ConfirmedFile);
            // A missing file means nothing is confirmed yet. Lines are compared whole against the
            // identity.
            return File.Exists(path) ? new HashSet<string>(File.ReadAllLines(path)) : new HashSet<string>();
        }
    }
}
