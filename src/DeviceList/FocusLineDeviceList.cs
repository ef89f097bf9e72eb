using Calderix.Communication;
using Calderix.Communication.Types;
using Calderix.Focus.DeviceList;
using Calderix.Focus.Line;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Design;
using System.Windows.Forms;

namespace Calderix.Focus.DeviceList
{
  /// <summary>
  /// Liste in der die eingebundenen Geräte angezeigt werden.
  /// </summary>
  internal class FocusLineDeviceList
  {
    #region private fields

    /// <summary>
    /// Wichtiges Windows-Element. Das Datagrid stellt die Geräteliste da und ist Mittel-punkt der Oberfläche.
    /// </summary>
    private DataGridView grid;

    /// <summary>
    /// Update-Timer
    /// </summary>
    private System.Windows.Forms.Timer updateTimer;

    /// <summary>
    /// Definition vom Anzeige- und Bearbeitungs-Verhalten der unterschiedlichen Spalten
    /// </summary>
    private DataGridViewTextBoxColumn cnDeviceAddr = new FocusLineDeviceListDeviceAddrColumn();
    /// <summary>
    /// Every column cell holds the same device object, so sorting and lookups read the device from
    /// any cell and the column decides what is shown.
    /// </summary>
    private DataGridViewTextBoxColumn cnName = new FocusLineDeviceListNameColumn();
    private DataGridViewTextBoxColumn cnType = new FocusLineDeviceListFocusTypeColumn();
    private DataGridViewTextBoxColumn cnStatus = new FocusLineDeviceListStatusColumn();
    private DataGridViewTextBoxColumn cnMute = new FocusLineDeviceListMuteColumn();
    private DataGridViewTextBoxColumn cnGroup = new FocusLineDeviceListGroupColumn();

    /// <summary>
    /// Starts true so the first timer tick repaints the grid once. Status events set it again and
    /// the tick clears it, so many status changes between ticks cost one repaint.
    /// </summary>
    private bool update = true;
    /// <summary>
    /// Guards row enumeration and row changes between Add, Remove, lookups and UpdateVisibleStatus.
    /// Rows added through BeginInvoke are appended later, outside this lock.
    /// </summary>
    private object lockObject = new object();

    /// <summary>
    /// Kontext-Menü-Item "Beam-Parameter kopieren"
    /// </summary>
    private MenuItem menuItemCopy;

    /// <summary>
    /// Kontext-Menü-Item "Beam-Parameter einfügen"
    /// </summary>
    private MenuItem menuItemPaste;

    /// <summary>
    /// Kontext-Menü-Item "Positions-Information öffnen"
    /// </summary>
    private MenuItem menuItemInfo;

    #endregion

    #region public member
    /// <summary>
    /// Kontruktor: Definiert Grid und Einstellungen
    /// </summary>
    /// <param name="parent"></param>
    public FocusLineDeviceList(Control parent) {
            // Datagrid und Timer anlegen
            grid = new DeviceListGrid();
            initGrid();
            initColumns();
            initContextMenu();
            grid.Parent = parent;

            // Create timer
            updateTimer = new System.Windows.Forms.Timer();
            // Repaints are batched to at most two per second, however often devices report status
            // changes.
            updateTimer.Interval = 500;  // 0.5 Sekunden
            updateTimer.Tick += new EventHandler(UpdateTimer_Tick);
            updateTimer.Start();
    }

    /// <summary>
    /// Wird kurz vor der Kopier-Aktion nochmal aufgerufen
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void contextMenu_Popup(object sender, EventArgs e) {

      // Copy and Info work on exactly one row, while Paste may target several rows at once.
      menuItemCopy.Enabled = grid.SelectedRows.Count == 1;
      menuItemInfo.Enabled = grid.SelectedRows.Count == 1;
      menuItemPaste.Enabled = grid.SelectedRows.Count > 0;

      // Einfügen-Item nicht aktivieren, wenn noch nichts kopiert wurde
      if (copyPasteBuffer == null) {
        menuItemPaste.Enabled = false;
      }

    }

    /// <summary>
    /// Kontext-Menü Events
    /// Die Details zur selektierten Zeile öffnen
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void menuItemInfo_Click(object sender, EventArgs e) {

      if (grid.SelectedRows.Count == 1) {

        FocusBaseData data = grid.SelectedRows[0].Cells[cnDeviceAddr.Index].Value as FocusBaseData;
        if (data != null) {

          double zPos = 0;
          foreach (LineFocusParameters lfp in data.Parameters) {
            // The Y dimension is the Z-pos of the info dialog. If several parameters carry that
            // index, the last one wins, and with none the Z-pos stays 0.
            if (lfp.FunctionIndex == LineFocusFunctions.CalculatedDimensionsY) {
              zPos = lfp.Value;
            }
          }

          using DeviceInfoForm deviceInfoForm = new DeviceInfoForm(data.GetDeviceAddr(), zPos, data.LineDataSet.Height);
          deviceInfoForm.ShowDialog();

        }

      }

    }

    /// <summary>
    /// Die kopierten Einstellungen auf die selektierten Zeilen einfügen
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void menuItemPaste_Click(object sender, EventArgs e) {

      if (copyPasteBuffer == null) {
        return;
      }

      foreach (DataGridViewRow row in grid.SelectedRows) {

        FocusBaseData data = row.Cells[cnDeviceAddr.Index].Value as FocusBaseData;
        if (data != null) {
          // Each target row gets the same buffer. The request then recalculates that device and
          // sends the result to the DSP, because the flag passed is true.
          data.PasteParameters(copyPasteBuffer);
          data.EmitCalculationRequest(true);
        }
        
      }

    }

    /// <summary>
    /// Aktuell selektierte Werte als Kopie zur Verfügung stellen.
    /// Hinweis: Es können nur Beam-Daten von einer Zeile kopiert werden.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void menuItemCopy_Click(object sender, EventArgs e) {

      if (grid.SelectedRows.Count == 1) {

        FocusBaseData data = grid.SelectedRows[0].Cells[cnDeviceAddr.Index].Value as FocusBaseData;
        if (data != null) {
          // The buffer is replaced on every copy and kept until the next one, so it can be pasted
          // any number of times.
          copyPasteBuffer = data.GetCopyPasteBuffer();
        }
        
      }

    }

    /// <summary>
    /// Daten-Puffer zum Kopieren von Werten.
    /// </summary>
    private List<LineFocusParameters> copyPasteBuffer = null;

    private void initContextMenu() {
      ContextMenu contextMenu = new ContextMenu();
      menuItemCopy = new MenuItem("Copy beam settings");
      menuItemPaste = new MenuItem("Paste beam settings");
      menuItemInfo = new MenuItem("Position info");
      menuItemCopy.Click += new EventHandler(menuItemCopy_Click);
      menuItemPaste.Click += new EventHandler(menuItemPaste_Click);
      menuItemInfo.Click += new EventHandler(menuItemInfo_Click);
      contextMenu.MenuItems.Add(menuItemCopy);
      contextMenu.MenuItems.Add(menuItemPaste);
      contextMenu.MenuItems.Add("-");
      contextMenu.MenuItems.Add(menuItemInfo);
      contextMenu.Popup += new EventHandler(contextMenu_Popup);
      grid.ContextMenu = contextMenu;
    }

    private void UpdateTimer_Tick(object sender, EventArgs e) {
      if (update) {
        update = false;
        grid.Refresh();
      }
    }

    /// <summary>
    /// Event, wenn Selection verändert wurde
    /// </summary>
    public event FocusLineDeviceListEventHandler SelectionChanged;

    /// <summary>
    /// Hinzufügen eines Geräts
    /// </summary>
    /// <param name="device"></param>
    public void Add(FocusBaseData device)
    {
      // Must match the six columns built in initColumns. Each cell gets the same device object.
      int columnCount = 6;

      object[] data = new object[columnCount];
      for (int i = 0; i < data.Length; i++)
        data[i] = device;

      lock (lockObject)
      {
        // Called from any thread. When called off the UI thread the row is only queued, so it may
        // not exist yet when this lock is released.
        gridAddRows(data);
      }
      // Subscribed after the row is queued. Remove unsubscribes it again when the row goes.
      device.StatusChanged += new EventHandler(Device_StatusChanged);
    }

    /// <summary>
    /// Vesendet eine Zeile an die Tabble
    /// </summary>
    /// <param name="data"></param>
    private void gridAddRows(object[] data)
    {
      // A failure reaches the caller, so Add does not subscribe a device that has no row.
      if (grid.InvokeRequired)
      {
        GridAddDelegate del = new GridAddDelegate(gridAddRows);
        // Re-posts this same method on the UI thread. BeginInvoke does not wait, so the caller
        // continues before the row exists.
        grid.BeginInvoke(del, new object[] { data });
      }
      else
      {
        // The cells get the device before the row is added: Mono selects the first row added to
        // a shown grid before Rows.Add(values) sets the values, so SelectionChanged found no
        // device in it.
        DataGridViewRow row = new DataGridViewRow();
        row.CreateCells(grid, data);
        grid.Rows.Add(row);
      }
    }

    /// <summary>
    /// Status eines Geräts hat sich geändert: beim nächsten Timer-Tick neu zeichnen.
    /// </summary>
    /// <param name="sender">Datenquelle die Status-Änderung gesendet hat.</param>
    /// <param name="e">Argument Wert kann null sein.</param>
    private void Device_StatusChanged(object sender, EventArgs e)
    {
      // Only sets a flag, so it can run on any thread. The repaint itself happens on the timer
      // tick on the UI thread.
      update = true;
    }
    #endregion

    #region private member

    internal class DeviceListGrid : SortCompareGridView
    {
      public DeviceListGrid() {
        // Cuts flicker from the periodic full-grid Refresh.
        DoubleBuffered = true;
      }

    }

    /// <summary>
    /// Grid-Eigenschaften konfigurieren
    /// </summary>
    private void initGrid()
    {
      grid.AutoSize = true;
      grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
      grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
      grid.CellBorderStyle = DataGridViewCellBorderStyle.Single;
      grid.Dock = DockStyle.Fill;
      grid.AllowDrop = false;
      grid.AllowUserToAddRows = false;
      grid.AllowUserToDeleteRows = false;
      grid.BackgroundColor = SystemColors.Window;
      grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
      grid.MultiSelect = true;
      grid.AllowUserToOrderColumns = true;
      grid.RowHeadersVisible = false;
      grid.AllowUserToResizeRows = false;
      grid.AllowUserToResizeColumns = true;
      grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
      grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

      // SortCompare only fires for columns without a data source, which is why sorting goes
      // through the device objects here.
      grid.SortCompare += new DataGridViewSortCompareEventHandler(grid_SortCompare);
      grid.SelectionChanged += new EventHandler(grid_SelectionChanged);

      grid.MouseClick += new MouseEventHandler(grid_MouseClick);
    }

    /// <summary>
    /// Rechte Maustaste drücken ist Kontextmenü öffnen
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void grid_MouseClick(object sender, MouseEventArgs e) {
      if (e.Button == MouseButtons.Right) {
        // Shows the menu at the click point without changing the selection, so the menu acts on
        // the rows already selected.
        showContextMenu(e.Location);
      }
    }

    /// <summary>
    /// Kontextmenü öffnen
    /// </summary>
    /// <param name="pos"></param>
    private void showContextMenu(Point pos) {
      grid.ContextMenu.Show(grid, pos);
      return;
    }

    /// <summary>
    /// Wenn eine Spalte angeklickt wird um zu sortieren, wird diese Funktion aufgerufen.
    /// Es könnte Fehler geben, wenn die Werte numerisch sein sollen. Dann lieber Zellenwerte
    /// zunächst in die Property-Werte dem Quelltext umschreiben.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void grid_SortCompare(object sender, DataGridViewSortCompareEventArgs e)
    {
      FocusBaseData A = e.CellValue1 as FocusBaseData;
      FocusBaseData B = e.CellValue2 as FocusBaseData;

      // Returning without Handled leaves the default compare in place, so the Mute and Group
      // columns fall through to it as well.
      if (A == null || B == null)
        return;

      if (e.Column == cnDeviceAddr)
      {
        // Subtracting addresses gives the sign the grid needs. This assumes device addresses are
        // small enough not to overflow an int.
        e.SortResult = A.GetDeviceAddr() - B.GetDeviceAddr();
        e.Handled = true;
        return;
      }
      if (e.Column == cnName)
      {
        e.SortResult = String.Compare(A.GetDeviceName(), B.GetDeviceName());

        // Equal names and types fall back to address order, so the row order stays stable.
        if (e.SortResult == 0)
          e.SortResult = A.GetDeviceAddr() - B.GetDeviceAddr();

        e.Handled = true;
        return;
      }
      if (e.Column == cnType)
      {
        e.SortResult = String.Compare(A.GetFocusType(), B.GetFocusType());

        if (e.SortResult == 0)
          e.SortResult = A.GetDeviceAddr() - B.GetDeviceAddr();

        e.Handled = true;
        return;
      }
      if (e.Column == cnStatus)
      {
        int a = 0;
        int b = 0;

        if (A.IsOnline())
          a = 1;

        if (B.IsOnline())
          b = 1;

        // Offline gets 0 and online gets 1, so ascending order lists offline devices first. Ties
        // sort by address in reverse, the other way round from the other columns.
        e.SortResult = a - b;

        if (e.SortResult == 0)
          e.SortResult = B.GetDeviceAddr() - A.GetDeviceAddr();

        e.Handled = true;
        return;
      }
    }

    /// <summary>
    /// Aufrufen des selection changed events
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void grid_SelectionChanged(object sender, EventArgs e)
    {
      if (SelectionChanged != null)
      {
        List<FocusBaseData> selDevices = new List<FocusBaseData>();
        foreach (DataGridViewRow item in grid.SelectedRows) {
          // Column 0 is read by its fixed position and not through cnDeviceAddr.Index. Every cell
          // holds the same device, so either one works even after the user reorders columns.
          FocusBaseData device = item.Cells[0].Value as FocusBaseData;
          if (device != null) {
            selDevices.Add(device);
          }
        }
        SelectionChanged(this, new FocusLineDeviceListEventArgs(selDevices));
      }
    }





    /// <summary>
    /// Definiert das Verhalten und den Wert der Spalten
    /// </summary>
    private void initColumns()
    {

      #region Eigenschaften setzen

      cnDeviceAddr.HeaderText = "Id";
      cnDeviceAddr.FillWeight = 30;
      cnDeviceAddr.MinimumWidth = 30;

      cnName.HeaderText = "Name";
      cnName.FillWeight = 60;
      cnName.MinimumWidth = 60;

      cnType.HeaderText = "Type";
      cnType.FillWeight = 60;
      cnType.MinimumWidth = 60;

      cnStatus.HeaderText = "Status";
      cnStatus.FillWeight = 60;
      cnStatus.MinimumWidth = 60;

      cnMute.HeaderText = "Mute";
      cnMute.FillWeight = 40;
      cnMute.MinimumWidth = 40;

      cnGroup.HeaderText = "Group";
      cnGroup.FillWeight = 60;
      cnGroup.MinimumWidth = 60;

      #endregion

      // This array sets the display order and the column indexes, and it must stay the same length
      // as columnCount in Add.
      DataGridViewColumn[] columns = { cnDeviceAddr, cnName, cnType, cnStatus, cnMute, cnGroup };

      foreach (DataGridViewColumn c in columns)
      {
        c.ReadOnly = true;
        c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
      }

      // bis auf Weiteres Mute und Group Spalten nicht anzeigen
      cnMute.Visible = false;
      cnGroup.Visible = false;

      grid.Columns.AddRange(columns);
    }

    internal void Remove(int deviceAddr) {
      lock (lockObject) {
        DataGridViewRow remove = null;
        // If several rows share the address, the loop keeps going and only the last match is
        // removed, but every match is unsubscribed.
        foreach (DataGridViewRow row in grid.Rows) {
          FocusBaseData data = row.Cells[0].Value as FocusBaseData;

          if (data != null && data.GetDeviceAddr() == deviceAddr) {
            remove = row;
            data.StatusChanged -= Device_StatusChanged;
          }
        }
        if (remove != null) {
          // Hidden first: Mono moves the current cell of a removed row to the next visible row at
          // or after its neighbour, which is the removed row itself when that neighbour is a
          // hidden stack member, and the current cell would stay on a row no longer in the grid.
          remove.Visible = false;
          grid.Rows.Remove(remove);
        }
      }
    }

    /// <summary>
    /// Liefert die FocusDevice Instanz um Änderungen berechnen zu können.
    /// </summary>
    /// <param name="deviceAddr">Gesuchte Geräte-Adresse</param>
    /// <returns>null oder Instanz</returns>
    public FocusDevice GetFocusDeviceFromDeviceAddr(int deviceAddr) {
      FocusDevice device = null;
      lock (lockObject) {
        foreach (DataGridViewRow row in grid.Rows) {
          FocusBaseData data = row.Cells[0].Value as FocusBaseData;

          if (data != null && data.GetDeviceAddr() == deviceAddr) {
            // Returns null both when no row matches and when the matching device is only a
            // FocusBaseData and not a FocusDevice.
            device = data as FocusDevice;
            break;
          }
        }
      }
      return device;
    }

    /// <summary>
    /// Liefert alle FocusBaseData Instanzen.
    /// </summary>
    /// <returns></returns>
    public List<FocusBaseData> GetFocusDeviceList() {
      // A snapshot copy, so callers can iterate it without holding the lock.
      List<FocusBaseData> retData = new List<FocusBaseData>();
      lock (lockObject) {
        foreach (DataGridViewRow row in grid.Rows) {
          FocusBaseData data = row.Cells[0].Value as FocusBaseData;

          if (data != null) {
            retData.Add(data);
          }
        }
      }
      return retData;
    }

    #endregion


    private delegate void GridAddDelegate(object[] data);

    private delegate void UpdateVisibleStatusDelegate();


    /// <summary>
    /// Alle über die Systemsteuerung versteckten Zeilen in der Geräteliste ausblenden.
    /// </summary>
    public void UpdateVisibleStatus() {
      // A failure reaches the caller rather than leaving rows silently in the wrong state.
      if (grid.InvokeRequired) {
        UpdateVisibleStatusDelegate del = new UpdateVisibleStatusDelegate(UpdateVisibleStatus);
        grid.BeginInvoke(del);
      } else {

        // Clearing the selection first stops hidden rows from staying selected, where Copy or
        // Paste could still reach them.
        grid.ClearSelection();

        lock (lockObject) {
          foreach (DataGridViewRow row in grid.Rows) {
            FocusBaseData data = row.Cells[0].Value as FocusBaseData;
            if (data != null) {
              // Stacked devices are hidden but never removed, so lookups and GetFocusDeviceList
              // still return them.
              row.Visible = !data.IsStacked();
            }
          }
        }
      }
    }

  }

}
