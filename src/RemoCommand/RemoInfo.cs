/*
 * Carries information lists about remote objects and, on receipt, looks up each listed GUID in the
 * window's document to fill in its current canvas bounds, then hands itself to the window for
 * display.
 */
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using System.Drawing;
using RemoSharpRhino.UI;

namespace RemoSharpRhino.RemoCommand
{
    public class RemoInfo : RemoCommand
    {
        // remote families
        public List<Guid> guids;
        public List<RectangleF> bounds;

        // info fields
        public List<string> creators;
        public List<string> modifiers;
        public List<string> movers;
        public List<string> wirers;

        // owner fields
        public List<string> creation_timestamps;
        public List<string> modification_timestamps;
        public List<string> moved_timestamps;
        public List<string> wired_timestamps;

        public RemoInfo() { }
        /// <summary>
        /// Every list starts empty so entries can be appended; the parameterless constructor leaves
        /// them null for JSON to fill.
        /// </summary>
        public RemoInfo(string username, string session_id)
        {
            this.username = username;
            this.session_id = session_id;
            this.command_type = CommandType.Information;


            guids = new List<Guid>();
            bounds = new List<RectangleF>();

            creators = new List<string>();
            modifiers = new List<string>();
            movers = new List<string>();
            wirers = new List<string>();

            creation_timestamps = new List<string>();
            modification_timestamps = new List<string>();
            moved_timestamps = new List<string>();
            wired_timestamps = new List<string>();
        }

        public void Execute(RemoSharpWindow panel)
        {
            // bounds is rebuilt from the local document, one entry per GUID in the same order; a
            // GUID with no local object gets RectangleF.Empty.
            this.bounds.Clear();

            for (int i = 0; i < this.guids.Count; i++)
            {
                IGH_DocumentObject doc_obj = panel.Document.FindObject(this.guids[i], false);
                this.bounds.Add(doc_obj == null ? RectangleF.Empty : doc_obj.Attributes.Bounds);
            }

            // Assigned before StartComponentInfoDisplay so the display reads this instance's data.
            panel.ComponentInfo = this;
            panel.StartComponentInfoDisplay();
        }
    }
}
