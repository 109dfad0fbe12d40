/*
 * A collapsible toolbox panel that shows named groups of items as stacked labels and starts a
 * drag-and-drop with an item's value when its label is pressed. Groups and their items live in one
 * list, reached through both the public field and the Groups property. Display builds labels
 * lazily, drops stale ones and restacks the rest top to bottom. Clicking a group header flips its
 * expanded flag and calls Display again. A mouse press on an item records it in a shared field
 * that the host reads once through BeingDragged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace EducateMeWriter
{
    [Serializable]
    public class Toolbox : UserControl
    {
        /// <summary>
        /// Set by item_drag just before the drag starts; BeingDragged hands it out once and then
        /// clears it.
        /// </summary>
        private ToolboxItem drag;

        private IContainer components;

        /// <summary>
        /// A named, expandable set of items; its header label is created by Display and matched by
        /// reference in group_clicked.
        /// </summary>
        [Serializable]
        public class ToolboxGroup
        {
            public string Name { get; set; }
            /// <summary>
            /// Skipped by serialization, so a restored group has no label until Display builds one.
            /// </summary>
            [NonSerialized,
            DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
            DefaultValue(true)]
            public Label lbl;
            /// <summary>
            /// Toggled by group_clicked; Display lays out the items when true and hides their
            /// labels when false.
            /// </summary>
            public bool expanded = false;
            List<ToolboxItem> items = new List<ToolboxItem>();
            public List<ToolboxItem> Items { get { return items; } set { items = value; } }
            /// <summary>
            /// Starts collapsed with an empty item list.
            /// </summary>
            public ToolboxGroup(string name)
            {
                this.expanded = false;
                this.Name = name;
                this.Items = new List<ToolboxItem>();
            }
            /// <summary>
            /// Leaves Name null and Items as the empty list from the field initializer.
            /// </summary>
            public ToolboxGroup()
            {
            }
        }
        /// <summary>
        /// One draggable entry; Value is the object passed to DoDragDrop, and DisplayName and Icon
        /// fill its label.
        /// </summary>
        [Serializable]
        public class ToolboxItem
        {
            public string DisplayName { get; set; }
            public object Value { get; set; }
            public Image Icon { get; set; }
            [NonSerialized,
            DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
            DefaultValue(true)]
            public Label lbl;
            public ToolboxItem(string display, object value, Image icon)
            {
                this.DisplayName = display;
                this.Value = value;
                this.Icon = icon;
            }
            public ToolboxItem()
            {
            }
        }

        /// <summary>
        /// Shares the public items field, and recreates an empty list if that field was set to
        /// null.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), DefaultValue(true)]
        public List<ToolboxGroup> Groups
        {
            get
            {
                if (this.items == null)
                {
                    this.items = new List<ToolboxGroup>();
                }
                return this.items;
            }
            set { this.items = value; }
        }
        
        public List<ToolboxGroup> items = new List<ToolboxGroup>();


        /// <summary>
        /// Resets items after InitializeComponent, so the panel always starts with no groups.
        /// </summary>
        public Toolbox()
        {
            InitializeComponent();
            items = new List<ToolboxGroup>();
        }

        /// <summary>
        /// Reading clears the stored item, so a second read returns null until another drag begins.
        /// </summary>
        public ToolboxItem BeingDragged
        {
            get
            {
                ToolboxItem temp = drag;
                drag = null;
                return temp;
            }
        }

        #region Display
        /// <summary>
        /// Syncs the panel's child labels with items, creating missing labels, positioning visible
        /// ones and hiding items of collapsed groups; call it after changing Groups.
        /// </summary>
        public void Display()
        {
            // Labels of groups and items no longer listed leave the panel.
            List<Label> listed = new List<Label>();
            foreach (ToolboxGroup group in items)
            {
                listed.Add(group.lbl);
                if (group.Items != null)
                    foreach (ToolboxItem item in group.Items)
                        listed.Add(item.lbl);
            }
            // Walks backwards because disposing a control removes it from Controls and would shift
            // the later indices.
            for (int c = Controls.Count - 1; c >= 0; c--)
                if (!listed.Contains(Controls[c] as Label))
                    Controls[c].Dispose();
            // Stacks labels with a 2-pixel gap: headers are 20 high and items 16, so an expanded
            // group with three items puts its header at 0, its items at 22, 40 and 58, and the
            // next header at 76.
            int ypos = 0;
            for (int i = 0; i < items.Count; i++)
            {
                if (items.Count > 0)
                {
                    ToolboxGroup tb = items[i];
                    if (tb.lbl == null)
                    {
                        tb.lbl = new Label();
                        tb.lbl.AutoSize = false;
                        tb.lbl.Size = new System.Drawing.Size(this.Width, 20);
                        tb.lbl.TextAlign = ContentAlignment.MiddleLeft;
                        tb.lbl.ImageAlign = ContentAlignment.TopLeft;
                        // The leading spaces push the text to the right of the left-aligned header
                        // image.
                        tb.lbl.Text = "       " + tb.Name;
                        tb.lbl.Click += new EventHandler(group_clicked);
                        tb.lbl.MouseEnter += new EventHandler(group_mouseover);
                        tb.lbl.MouseLeave += new EventHandler(group_mouseleave);
                        this.Controls.Add(tb.lbl);
                    }
                    tb.lbl.Location = new System.Drawing.Point(0, ypos);
                    // Reset on every call, so the arrow image follows the expanded flag after each
                    // toggle.
                    tb.lbl.Image = (tb.expanded) ? EducateMeWriter.Properties.Resources.groupheader_expanded : EducateMeWriter.Properties.Resources.groupheader_shrunk;
                    ypos += tb.lbl.Height + 2;
                    if (tb.Items != null)
                    {
                        if (tb.expanded)
                        {
                            for (int j = 0; j < tb.Items.Count; j++)
                            {
                                if (tb.Items.Count > 0)
                                {
                                    ToolboxItem tbi = tb.Items[j];
                                    if (tbi.lbl == null)
                                    {
                                        tbi.lbl = new Label();
                                        tbi.lbl.AutoSize = false;
                                        tbi.lbl.Size = new System.Drawing.Size(this.Width, 16);
                                        tbi.lbl.TextAlign = ContentAlignment.MiddleLeft;
                                        tbi.lbl.ImageAlign = ContentAlignment.MiddleLeft;
                                        tbi.lbl.Image = tbi.Icon;
                                        tbi.lbl.Text = "       " + tbi.DisplayName;
                                        // Item clicks also go to group_clicked, which finds no
                                        // matching header and leaves everything unchanged.
                                        tbi.lbl.Click += new EventHandler(group_clicked);
                                        tbi.lbl.MouseDown += new MouseEventHandler(item_drag);
                                        tbi.lbl.MouseEnter += new EventHandler(item_mouseover);
                                        tbi.lbl.MouseLeave += new EventHandler(item_mouseleave);
                                        this.Controls.Add(tbi.lbl);
                                    }
                                    tbi.lbl.Location = new System.Drawing.Point(0, ypos);
                                    // Needed because an earlier collapsed pass may have hidden
                                    // this label.
                                    tbi.lbl.Visible = true;
                                    ypos += tbi.lbl.Height + 2;
                                }
                            }
                        }
                        else
                        {
                            // Hides the labels of a collapsed group without disposing them; items
                            // never shown have no label yet and are skipped.
                            for (int j = 0; j < tb.Items.Count; j++)
                            {
                                if (tb.Items.Count > 0)
                                {
                                    ToolboxItem tbi = tb.Items[j];
                                    if (tbi.lbl != null)
                                    {
                                        tbi.lbl.Visible = false;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region Event Handlers

        /// <summary>
        /// Finds the group whose header is the sender, flips its state and redraws; the loop stops
        /// at the first match.
        /// </summary>
        void group_clicked(object sender, EventArgs e)
        {
            Label lbl = (Label)sender;
            foreach (ToolboxGroup tb in items)
            {
                if (tb.lbl == lbl)
                {
                    tb.expanded = !tb.expanded;
                    Display();
                    break;
                }
            }
        }

        /// <summary>
        /// Searches every group for the pressed label, stores that item in drag and starts a drag
        /// with its Value; any exception raised here is swallowed, so the drag simply does not
        /// happen.
        /// </summary>
        void item_drag(object sender, MouseEventArgs e)
        {
            try
            {
                Label lbl = (Label)sender;
                for (int i = 0; i < items.Count; i++)
                {
                    for (int j = 0; j < items[i].Items.Count; j++)
                    {
                        if (items[i].Items[j].lbl == lbl)
                        {
                            drag = items[i].Items[j];
                            // DoDragDrop blocks until the drop finishes or is cancelled.
                            lbl.DoDragDrop(drag.Value, DragDropEffects.All);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Item labels highlight their background on hover, while group headers change their text
        /// colour instead.
        /// </summary>
        void item_mouseover(object sender, System.EventArgs e)
        {
            Label lbl = (Label)sender;
            lbl.BackColor = Color.LightBlue;
        }

        void item_mouseleave(object sender, System.EventArgs e)
        {
            Label lbl = (Label)sender;
            // Restores the panel's own background rather than a fixed colour.
            lbl.BackColor = this.BackColor;
        }

        void group_mouseover(object sender, System.EventArgs e)
        {
            Label lbl = (Label)sender;
            lbl.ForeColor = Color.Blue;
        }
        void group_mouseleave(object sender, System.EventArgs e)
        {
            Label lbl = (Label)sender;
            lbl.ForeColor = Color.Black;
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = true;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.Name = "Toolbox";
            this.Size = new System.Drawing.Size(197, 256);
            this.ResumeLayout(false);
        }
    }
}
