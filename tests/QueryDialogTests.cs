/*
 * Checks the query dialog's typed reads by key, its enable links and its vertical layout, finding
 * controls by type among the dialog's children.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using QUATELIN.GenUtils;
using Xunit;

// the dialog is shown, so that Load runs, and read back as a program reads it
public class QueryDialogTests
{
	/// <summary>
	/// Direct children of type T in collection order, which the tests take to be the order they
	/// were added.
	/// </summary>
	static T[] Find<T>(QueryDialog zDialog) where T : Control
	{
		return zDialog.Controls.OfType<T>().ToArray();
	}

	[Fact]
	public void ValuesComeBackByKeyWithTheirTypes()
	{
		QueryDialog zDialog = new QueryDialog("Test", 400);
		zDialog.AddTextBox("Text", "hello", "text");
		zDialog.AddComboBox("Combo", new string[] { "a", "b" }, 1, "combo");
		// The start index 5 is past both items; GetIndex later gives 0.
		zDialog.AddPullDownBox("Pull", new string[] { "x", "y" }, 5, "pull");
		zDialog.AddNumericBox("Num", 7, 0, 10, "num");
		// Arguments are value, minimum and maximum; the start of 50 lies outside 2 to 10 and reads
		// back as 2.
		zDialog.AddNumericBox("Out", 50, 2, 10, "out");
		zDialog.AddCheckBox("Check", true, "check");
		zDialog.AddFileBrowseBox("File", "/tmp/f", "Text|*.txt", "file");
		zDialog.Show();

		Assert.Equal("hello", zDialog.GetString("text"));
		Assert.Equal("b", zDialog.GetString("combo"));
		Assert.Equal(1, zDialog.GetIndex("combo"));
		Assert.Equal(0, zDialog.GetIndex("pull"));
		Assert.Equal(7m, zDialog.GetDecimal("num"));
		Assert.Equal(2m, zDialog.GetDecimal("out"));
		Assert.True(zDialog.GetBool("check"));
		Assert.Equal("/tmp/f", zDialog.GetString("file"));

		// Each Get works only for certain field kinds: a combo takes GetString, a pull-down does
		// not, and a wrong kind or an unknown key throws a plain Exception.
		Assert.Throws<Exception>(() => zDialog.GetString("pull"));
		Assert.Throws<Exception>(() => zDialog.GetBool("text"));
		Assert.Throws<Exception>(() => zDialog.GetIndex("num"));
		Assert.Throws<Exception>(() => zDialog.GetDecimal("check"));
		Assert.Throws<Exception>(() => zDialog.GetString("missing"));
		zDialog.Close();
	}

	[Fact]
	public void EnableLinksFollowCheckBoxAndText()
	{
		QueryDialog zDialog = new QueryDialog("Test", 400);
		zDialog.AddCheckBox("Check", false, "check");
		zDialog.AddTextBox("Text", "", "text");
		zDialog.AddFolderBrowseBox("Folder", "", "folder");
		zDialog.AddNumericBox("Num", 1, 0, 10, "num");
		Assert.False(zDialog.AddEnableControl("check", "missing"));
		Assert.False(zDialog.AddEnableControls("check", new string[] { "folder", "missing" }));
		// The call returns true only when every key exists.
		Assert.True(zDialog.AddEnableControls("check", new string[] { "folder", "text" }));
		Assert.True(zDialog.AddEnableControl("text", "num"));
		zDialog.Show();

		CheckBox zCheck = Find<CheckBox>(zDialog)[0];
		TextBox zText = Find<TextBox>(zDialog)[0];
		// The browse row's "..." button keeps another control in its Tag, and the link enables or
		// disables both.
		Control zFolderButton = Find<Button>(zDialog).First(zButton => zButton.Text == "...");
		NumericUpDown zNum = Find<NumericUpDown>(zDialog)[0];
		Assert.False(((Control)zFolderButton.Tag).Enabled || zFolderButton.Enabled || zText.Enabled || zNum.Enabled);

		zCheck.Checked = true;
		Assert.True(((Control)zFolderButton.Tag).Enabled && zFolderButton.Enabled && zText.Enabled);
		// Links chain by source: num follows whether text is non-empty, not the check box.
		Assert.False(zNum.Enabled);
		zText.Text = "a";
		Assert.True(zNum.Enabled);
		zText.Text = "";
		Assert.False(zNum.Enabled);
		zDialog.Close();
	}

	[Fact]
	public void RowsStackAndLoadFitsTheHeight()
	{
		QueryDialog zDialog = new QueryDialog("Test", 400);
		zDialog.AddLabel("Heading", 20);
		zDialog.AddMultiLineTextBox("Notes", "", 60, "notes");
		zDialog.AddVerticalSpace(10);
		zDialog.AddComboBox("Combo", new string[] { "a" }, 0, "combo");
		zDialog.Show();

		Control[] arrayRows = { Find<Label>(zDialog)[0], Find<TextBox>(zDialog)[0], Find<ComboBox>(zDialog)[0] };
		// Each row lies below the one before, and the 10 pixel space adds at least that much.
		Assert.True(arrayRows[0].Bottom < arrayRows[1].Top && arrayRows[1].Bottom + 10 < arrayRows[2].Top);
		int nGap = ((Button)zDialog.AcceptButton).Top - arrayRows[2].Bottom;
		// Load fits the form so the accept button sits 0 to 4 pixels below the last row.
		Assert.InRange(nGap, 0, 4);
		zDialog.Close();
	}
}
