/*
 * Carries the bounds and pivots of moved objects and, on receipt, schedules a solution callback
 * that applies them to the matching local objects while the window's document event handlers are
 * detached.
 */
using Grasshopper.Kernel;
using System;
using System.Drawing;
using Newtonsoft.Json;
using System.Linq;
using Grasshopper.Kernel.Special;
using RemoSharpRhino.UI;
using System.Collections.Generic;


namespace RemoSharpRhino.RemoCommand
{
    internal class RemoMove : RemoCommand
    {
        public Guid[] object_guids;

        /// <summary>
        /// One [x, y, width, height] entry per object_guids entry, in the same order.
        /// </summary>
        public List<float[]> xywh;

        /// <summary>
        /// One [x, y] pivot per object_guids entry, in the same order.
        /// </summary>
        public List<float[]> xy;

        public RemoMove() { }

        public RemoMove(string username, string session_id, IEnumerable<IGH_DocumentObject> moved_objs)
        {
            this.username = username;
            this.session_id = session_id;
            this.command_type = CommandType.ObjectMove;
            this.object_guids = moved_objs.Select(o => o.InstanceGuid).ToArray();
            this.xywh = moved_objs.Select(o =>
            {
                RectangleF b = o.Attributes.Bounds;
                return new float[] { b.X, b.Y, b.Width, b.Height };
            }).ToList();
            this.xy = moved_objs.Select(o =>
            {
                PointF p = o.Attributes.Pivot;
                return new float[] { p.X, p.Y };
            }).ToList();
        }

        public void Execute(GH_Document document, RemoSharpWindow sender)
        {
            document.ScheduleSolution(1, doc =>
            {
                sender.ManageDocumentEventSubscription(false);
                // GUIDs with no local object are skipped, while the shared index keeps xywh and xy
                // aligned with object_guids.
                for (int i = 0; i < this.object_guids.Length; i++)
                {
                    IGH_DocumentObject obj = doc.FindObject(this.object_guids[i], false);
                    if (obj is not null)
                    {
                        obj.Attributes.Bounds = new RectangleF(this.xywh[i][0], this.xywh[i][1], this.xywh[i][2], this.xywh[i][3]);
                        // A pivot of exactly (0, 0) counts as absent and falls back to the bounds'
                        // top-left corner: xy [0, 0] with xywh [120, 40, 50, 30] gives pivot (120,
                        // 40).
                        bool hasSavedPivot = this.xy[i][0] != 0f || this.xy[i][1] != 0f;
                        obj.Attributes.Pivot = new PointF(
                            hasSavedPivot ? this.xy[i][0] : this.xywh[i][0],
                            hasSavedPivot ? this.xy[i][1] : this.xywh[i][1]
                        );
                        // Marks the object's layout as outdated so it is laid out again from the
                        // new pivot.
                        obj.Attributes.ExpireLayout();
                    }
                }
                sender.ManageDocumentEventSubscription(true);
            });
        }

    }
}
