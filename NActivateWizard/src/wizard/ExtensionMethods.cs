/*
 * Adds an edit context menu to a RichTextBox. The menu items call the box's own editing methods.
 * The Opening handler works out which items are enabled each time the menu opens, from the box's
 * ReadOnly flag, its selection, its undo and redo state, and the clipboard. The menu is built only
 * when the box has no ContextMenuStrip, so a menu that is already there is kept and repeated calls
 * add nothing.
 */
using System.Windows.Forms;

namespace NActivateWizard.wizard
{
    public static class ExtensionMethods
    {
        public static void EnableContextMenu(this RichTextBox rtb)
        {
            //Do this event once per RichTextBox ever (only assign its ContextMenuStrip once)
            if (rtb.ContextMenuStrip is null)
            {
                //Create the ContextMenuStrip and its items
                ContextMenuStrip cmRightClick = new ContextMenuStrip();
                cmRightClick.ShowImageMargin = false; //Optional
                //Undo
                ToolStripMenuItem tsmiUndo = new ToolStripMenuItem("Undo");
                // Each lambda captures rtb, so every menu acts only on the box it was built for.
                tsmiUndo.Click += (sender, e) => { rtb.Undo(); };
                cmRightClick.Items.Add(tsmiUndo);
                //Redo
                ToolStripMenuItem tsmiRedo = new ToolStripMenuItem("Redo");
                tsmiRedo.Click += (sender, e) => { rtb.Redo(); };
                cmRightClick.Items.Add(tsmiRedo);
                //Separator
                cmRightClick.Items.Add(new ToolStripSeparator());
                //Cut
                ToolStripMenuItem tsmiCut = new ToolStripMenuItem("Cut");
                tsmiCut.Click += (sender, e) => { rtb.Cut(); };
                cmRightClick.Items.Add(tsmiCut);
                //Copy
                ToolStripMenuItem tsmiCopy = new ToolStripMenuItem("Copy");
                tsmiCopy.Click += (sender, e) => { rtb.Copy(); };
                cmRightClick.Items.Add(tsmiCopy);
                //Paste
                ToolStripMenuItem tsmiPaste = new ToolStripMenuItem("Paste");
                tsmiPaste.Click += (sender, e) => { rtb.Paste(); };
                cmRightClick.Items.Add(tsmiPaste);
                //Delete
                ToolStripMenuItem tsmiDelete = new ToolStripMenuItem("Delete");
                // Setting the selection to an empty string removes the text without putting it on
                // the clipboard, which is how Delete differs from Cut.
                tsmiDelete.Click += (sender, e) => { rtb.SelectedText = ""; };
                cmRightClick.Items.Add(tsmiDelete);
                //Separator
                cmRightClick.Items.Add(new ToolStripSeparator());
                //Select All
                ToolStripMenuItem tsmiSelectAll = new ToolStripMenuItem("Select All");
                tsmiSelectAll.Click += (sender, e) => { rtb.SelectAll(); };
                cmRightClick.Items.Add(tsmiSelectAll);
                //Attach the event handler. Do this if and only if assgining a new ContextMenuStrip.
                cmRightClick.Opening += (sender, e) =>
                {
                    // These checks run on every opening, so item states match the current text and
                    // selection. A read-only box never offers Undo, Redo, Cut, Paste or Delete.
                    tsmiUndo.Enabled = !rtb.ReadOnly && rtb.CanUndo;
                    tsmiRedo.Enabled = !rtb.ReadOnly && rtb.CanRedo;
                    tsmiCut.Enabled = !rtb.ReadOnly && rtb.SelectionLength > 0;
                    tsmiCopy.Enabled = rtb.SelectionLength > 0;
                    // Paste is enabled only when the clipboard holds text, so images or files on
                    // the clipboard leave it disabled.
                    tsmiPaste.Enabled = !rtb.ReadOnly && Clipboard.ContainsText();
                    tsmiDelete.Enabled = !rtb.ReadOnly && rtb.SelectionLength > 0;
                    // Select All is disabled when the box is empty or already fully selected. For
                    // example, with TextLength 10 and SelectionLength 10 it is off, and with
                    // SelectionLength 3 it is on.
                    tsmiSelectAll.Enabled = rtb.TextLength > 0 && rtb.SelectionLength < rtb.TextLength;
                };
                //Assign the ContextMenuStrip
                rtb.ContextMenuStrip = cmRightClick;
            }
        }
    }
}
