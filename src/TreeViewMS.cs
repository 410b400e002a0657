/*
 * A TreeView with multiple selection. Every native selection is cancelled; a plain click selects
 * only the clicked node, while Ctrl+click toggles it. Selected nodes are drawn in highlight
 * colors, and AfterMultiSelect is raised after each change.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

public class TreeViewMS : TreeView
{
	List<TreeNode> snodes_ = new List<TreeNode>();
	
	public delegate void AfterMultiSelectDelegate();

	public event AfterMultiSelectDelegate AfterMultiSelect = null;

	public List<TreeNode> SelectedNodes
	{
		get
		{
			return snodes_;
		}
	}

	void select(TreeNode n)
	{
		snodes_.Add(n);
		n.BackColor = SystemColors.Highlight;
		n.ForeColor = SystemColors.HighlightText;
	}
	void clear(TreeNode n)
	{
		for (int i = snodes_.Count - 1; i >= 0; i--)
		{
			unselect(snodes_[i]);
		}
		if (n != null)
		{
			select(n);
		}
	}
	
	void unselect(TreeNode n)
	{
		snodes_.Remove(n);
		// Resets the node to the tree's own colors, discarding any colors the node had before it
		// was selected.
		n.BackColor = BackColor;
		n.ForeColor = ForeColor;
	}

  void Click(TreeNode n, bool bControl)
  {
    if (!bControl)
    {
      clear(n);
    }
    else if (!snodes_.Contains(n))
    {
      select(n);
    }
    else
    {
      unselect(n);
    }
    if (AfterMultiSelect != null)
      AfterMultiSelect();
  }

  protected override void OnBeforeSelect(TreeViewCancelEventArgs e)
  {
    base.OnBeforeSelect(e);
    e.Cancel = true;
    SelectedNode = null;
    // ModifierKeys must equal Keys.Control exactly, so Ctrl+Shift counts as a plain click.
    Click(e.Node, Control.ModifierKeys == Keys.Control);
  }

}
