/*
 * Lists the product installations that the caller passed in, as checked list items that all start
 * ticked. Each item's text is the entry's install location, and its value is the whole entry/patch
 * pair. The three buttons only set DialogResult, which closes the modal dialog and tells the
 * caller whether to go on, go back or stop.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DevExpress.XtraEditors.Controls;

namespace torneTec.SetupGen.PatchInstaller.UserInterface.Forms
{
public partial class SelectProductInstancesToPatchDialog : Form
{
    private torneTec.SetupGen.PatchInstaller.torneTecPatch.PatchDescription patchDescription;
    public Dictionary<torneTec.SetupGen.Helpers.Arp.ArpMainEntry, torneTec.SetupGen.PatchInstaller.torneTecPatch.PatchDescriptionPatch> mainProductsToPatch;

    public SelectProductInstancesToPatchDialog(torneTec.SetupGen.PatchInstaller.torneTecPatch.PatchDescription patchDescription, Dictionary<torneTec.SetupGen.Helpers.Arp.ArpMainEntry, torneTec.SetupGen.PatchInstaller.torneTecPatch.PatchDescriptionPatch> mainProductsToPatch)
    {
        this.patchDescription = patchDescription;
        this.mainProductsToPatch = mainProductsToPatch;
        InitializeComponent();
    }


	private void btnNext_Click(object sender, EventArgs e)
	{
        this.DialogResult = DialogResult.OK;
	}

	private void btnBack_Click(object sender, EventArgs e)
	{
        // Back is reported as Retry, so the caller tells it apart from Next (OK) and Cancel.
        this.DialogResult = DialogResult.Retry;
	}

	private void btnCancel_Click(object sender, EventArgs e)
	{
        this.DialogResult = DialogResult.Cancel;
	}

    private void SelectProductInstancesToPatchDialog_Load(object sender, EventArgs e)
    {
        dxtclbInstanceList.BeginUpdate();
        // Removes the placeholder items added in InitializeComponent. BeginUpdate and EndUpdate
        // hold off redrawing while the list is rebuilt. An empty dictionary leaves the list empty.
        dxtclbInstanceList.Items.Clear();

        foreach (KeyValuePair<torneTec.SetupGen.Helpers.Arp.ArpMainEntry, torneTec.SetupGen.PatchInstaller.torneTecPatch.PatchDescriptionPatch> mainProductToPatch in mainProductsToPatch)
        {
            // Storing the whole pair as the item value lets a checked item lead back to both the
            // installation entry and its patch.
            dxtclbInstanceList.Items.Add(new CheckedListBoxItem(mainProductToPatch, mainProductToPatch.Key.InstallLocation, CheckState.Checked));
        }
        dxtclbInstanceList.EndUpdate();
    }
}
}
