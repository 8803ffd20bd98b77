using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The forms share one display and one message loop, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DisciplesMftEditor.Tests
{
    /// <summary>The stand-in fonts, made once, and a fresh stand-in game folder for each test that writes to one.</summary>
    internal static class StandIn
    {
        public static readonly string Fonts = Path.Combine(Make(), "fonts");

        public static string Font(string name) { return Path.Combine(Fonts, name + ".mft"); }

        public static string NewGame() { return Path.Combine(Make(), "game"); }

        private static string Make()
        {
            string directory = Path.Combine(Path.GetTempPath(), "mft-tests", Guid.NewGuid().ToString("N"));
            StandInGame.Write(directory);
            return directory;
        }

        public static string Archive(string game) { return Path.Combine(game, "vpks", "depot_1633_000.vpk"); }

        public static byte[] Range(string archive, long offset, int length)
        {
            var data = new byte[length];
            using (var stream = File.OpenRead(archive)) { stream.Position = offset; stream.Read(data, 0, length); }
            return data;
        }
    }

    /// <summary>Reaches the editor window's own fields and handlers, as its buttons and boxes do.</summary>
    internal static class Window
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        public static T Get<T>(object owner, string name) { return (T)owner.GetType().GetField(name, Members).GetValue(owner); }

        public static object Call(object owner, string name, params object[] arguments)
        {
            return owner.GetType().GetMethod(name, Members).Invoke(owner, arguments);
        }

        /// <summary>Shows the editor and, when a font is given, opens it the way OpenFont does after its file dialog.</summary>
        public static EditorForm Show(string font)
        {
            var form = new EditorForm();
            form.Show();
            if (font != null)
            {
                MftDocument document = MftDocument.Load(font);
                form.GetType().GetField("document", Members).SetValue(form, document);
                form.GetType().GetField("original", Members).SetValue(form, document.Clone());
                Call(form, "UpdateEnabledState", true);
                Call(form, "SelectSlot", 0xC0);
            }
            Application.DoEvents();
            return form;
        }

        public static Glyph Selected(EditorForm form)
        {
            return Get<MftDocument>(form, "document").Glyphs[Get<int>(form, "selectedSlot")];
        }

        /// <summary>Presses a mouse button on a grid cell, as a user does, and releases it.</summary>
        public static void Click(GlyphGrid grid, MouseButtons button, int column, int row)
        {
            int offset = grid.RulersVisible ? 30 : 0;
            var args = new MouseEventArgs(button, 1, offset + column * grid.CellSize + 2, offset + row * grid.CellSize + 2, 0);
            Call(grid, "OnMouseDown", args);
            Call(grid, "OnMouseUp", args);
        }

        /// <summary>
        /// Runs an action while each modal window it opens is answered in turn; returns their captions.
        /// </summary>
        public static List<string> Answering(Action action, params DialogResult[] answers)
        {
            var captions = new List<string>();
            var answered = new HashSet<Form>();
            var timer = new Timer { Interval = 50 };
            timer.Tick += delegate
            {
                foreach (Form open in Application.OpenForms)
                {
                    if (!open.Modal || answered.Contains(open) || captions.Count == answers.Length) continue;
                    answered.Add(open);
                    open.DialogResult = answers[captions.Count];
                    captions.Add(open.Text);
                    return;
                }
            };
            timer.Start();
            try { action(); }
            finally { timer.Dispose(); }
            return captions;
        }
    }
}
