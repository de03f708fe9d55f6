/*
 * Lets a GridView edit rows held in a DataTable kept in session state, instead of going through a
 * data source control. This mode applies when TableTitle supplies column names and no DataSourceID
 * is set. The table lives in Session under a GUID key carried in ViewState, and OnDataBinding
 * hands it to the grid as its DataSource. The row event overrides cancel the base action, copy the
 * typed cell values back into the table with ExtractRows_Renew, then add, remove or re-edit rows
 * and rebind. An optional IDataSource named by DataSourceNextID seeds the table once, and
 * StopRenewAction lets handlers skip the table update for the current event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using System.ComponentModel;
namespace System.Web.UI.WebControls
{
    public class GridViewNext : GridView
    {
        #region  Data base Extension
        /// <summary>
        /// DataView と DataTable だけを参照して GridView に再表示する方法をサポートし、
        /// DataSource として他のユーザーコンポーネントと結合していると、拡張メソッドは動きません。:)
        /// </summary>
        private DataView DataView
        {
            // The first read under a new key creates an empty table with one column per trimmed
            // title, and the view is stored so later requests reuse it. Columns are fixed at that
            // moment, so titles changed afterwards don't reach an existing table.
            get
            {
                if (this.Page.Session[GetDataViewGuid()] == null)
                {
                    DataView dv = new DataView(new DataTable());
                    foreach (string Title in TitleList)
                    {
                        DataColumn dc = new DataColumn();
                        dc.ColumnName = Title.Trim();
                        dv.Table.Columns.Add(dc);
                    }
                    this.Page.Session[GetDataViewGuid()] = dv;
                }
                return ((DataView)this.Page.Session[GetDataViewGuid()]);
            }
            set { this.Page.Session[GetDataViewGuid()] = value; }
        }

        /// <summary>
        /// Gives each grid its own session key. The first call makes a GUID and stores it in
        /// ViewState; later calls round-trip the stored text through Guid. Text that won't parse is
        /// replaced by a fresh GUID, which points to a new, empty session table.
        /// </summary>
        private string GetDataViewGuid()
        {
            if (this.ViewState["DataView"] == null)
            {
                System.Guid guid = System.Guid.NewGuid();
                ViewState["DataView"] = guid.ToString();
                return guid.ToString();
            }
            else
            {
                try
                {
                    return new System.Guid(this.ViewState["DataView"].ToString()).ToString();
                }
                catch
                {
                    System.Guid guid = System.Guid.NewGuid();
                    ViewState["DataView"] = guid.ToString();
                    return guid.ToString();
                }
            }
        }

        /// <summary>
        /// True only when the ViewState entry named DataSourceID is absent and at least one title
        /// was given; otherwise every override below falls back to plain GridView behaviour.
        /// </summary>
        private bool isBoundUsingTitleList
        {
            get
            {
                return ((ViewState["DataSourceID"] == null) && (TitleList.Count > 0));
            }
        }

        /// <summary>
        /// Does nothing unless the title table is in use, and rebinds after each add so the grid
        /// shows the row at once.
        /// </summary>
        public void TableAddRow(DataRow Row)
        {
            if (isBoundUsingTitleList)
            {
                DataView.Table.Rows.Add(Row);
                DataBind();
            }
        }

        /// <summary>
        /// ItemIndex is a grid row index used directly as a table row index, so grid row i is taken
        /// to be table row i.
        /// </summary>
        public void TableDeleteRow(int ItemIndex)
        {
            if (isBoundUsingTitleList)
            {
                DataView.Table.Rows.RemoveAt(ItemIndex);
                DataBind();
            }
        }

        /// <summary>
        /// The DataSource must be set before the base method raises DataBinding, so the grid binds
        /// to the session view.
        /// </summary>
        protected override void OnDataBinding(EventArgs e)
        {
            if (isBoundUsingTitleList)
            {
                this.DataSource = DataView;
            }
            base.OnDataBinding(e);
        }
        #endregion

        #region  新しい行の挿入イベント
        /// <summary>
        /// Raised on the Insert command after cell values are synced and before the blank row is
        /// added; a handler may call StopRenewAction to keep the row from being added.
        /// </summary>
        public delegate void OnRowInserting(object sender, EventArgs e);
        public event OnRowInserting RowInserting;

        /// <summary>
        /// イベントを中断します。
        /// </summary>
        public void StopRenewAction() { this.ActionCancel = true; }
        #endregion

        #region Insert 済みフラグ
        /// <summary>
        /// Stays true across postbacks while the row in edit mode is one just added by Insert or
        /// AutoInsert, so that cancelling the edit removes it instead of keeping a blank row.
        /// </summary>
        private bool InsertState
        {
            get { return (ViewState["InsertState"] != null) ? (bool)ViewState["InsertState"] : false; }
            set { ViewState["InsertState"] = value; }
        }
        #endregion


        #region  AutoInsert プロパティ
        [Category("Data")]
        [DefaultValue(false)]
        [Bindable(true)]
        public bool AutoInsert
        {
            get { return ViewState["AutoInsert"] != null ? (bool)ViewState["AutoInsert"] : false; }
            set { ViewState["AutoInsert"] = value; }
        }
        /// <summary>
        /// When the grid would render with no rows, a blank row is added and opened for editing at
        /// index 0, so the user always has an input row.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            if (AutoInsert && isBoundUsingTitleList)
            {
                if (this.Rows.Count == 0)
                {
                    TableAddRow(TableNewRow);
                    this.EditIndex = 0;
                    this.InsertState = true;
                    DataBind();
                }
            }
            base.OnPreRender(e);
        }
        #endregion

        #region Event 制御
        /// <summary>
        /// Only the custom "Insert" command is handled here. Other command names pass straight to
        /// the base method.
        /// </summary>
        protected override void OnRowCommand(GridViewCommandEventArgs e)
        {
            if (isBoundUsingTitleList)
            {
                // CommandName にこの LinkButton のアクションを記載する
                switch (e.CommandName)
                {
                    case "Insert":
                        ExtractRows_Renew();
                        if (RowInserting != null) { this.RowInserting(this, new System.EventArgs()); }
                        if (!ActionCancel)
                        {
                            TableAddRow(TableNewRow);
                            // The new row is the last in the table; with 3 rows, adding one makes
                            // 4 and EditIndex becomes 3.
                            this.EditIndex = this.Table.Rows.Count - 1;
                            this.InsertState = true;
                            DataBind();
                        }
                        // The flag is cleared after every check, so one StopRenewAction call
                        // affects only the current event.
                        this.ActionCancel = false;
                        break;
                }
            }
            base.OnRowCommand(e);
        }

        /// <summary>
        /// Setting Cancel before the base call keeps GridView from passing the delete to a data
        /// source. User RowDeleting handlers still run inside the base call and can call
        /// StopRenewAction first.
        /// </summary>
        protected override void OnRowDeleting(GridViewDeleteEventArgs e)
        {
            e.Cancel = isBoundUsingTitleList;
            if (isBoundUsingTitleList) { this.RowDeleting += delegate { }; } /* Mono の GridView は、ハンドラが無いと e.Cancel でも例外を出します */
            base.OnRowDeleting(e);
            if (!ActionCancel && isBoundUsingTitleList)
            {
                // Pending edits are copied into the table before the removal, while grid rows and
                // table rows still line up by index.
                ExtractRows_Renew();
                TableDeleteRow(e.RowIndex);
            }
            this.ActionCancel = false;
        }

        protected override void OnRowEditing(GridViewEditEventArgs e)
        {
            e.Cancel = isBoundUsingTitleList;
            if (isBoundUsingTitleList) { this.RowEditing += delegate { }; } /* Mono の GridView は、ハンドラが無いと e.Cancel でも例外を出します */
            base.OnRowEditing(e);
            if (!ActionCancel && isBoundUsingTitleList)
            {
                // Values typed into the row being left are saved before the edit index moves.
                ExtractRows_Renew();
                this.EditIndex = e.NewEditIndex;
                this.InsertState = false; /* 挿入した行の編集は、ここで終わります */
                DataBind();
            }
            this.ActionCancel = false;
        }

        /// <summary>
        /// A freshly inserted row is deleted even when StopRenewAction was called, because
        /// InsertState is checked apart from ActionCancel.
        /// </summary>
        protected override void OnRowCancelingEdit(GridViewCancelEditEventArgs e)
        {
            e.Cancel = isBoundUsingTitleList;
            if (isBoundUsingTitleList) { this.RowCancelingEdit += delegate { }; } /* Mono の GridView は、ハンドラが無いと e.Cancel でも例外を出します */
            base.OnRowCancelingEdit(e);
            if (InsertState && isBoundUsingTitleList)
            {
                TableDeleteRow(e.RowIndex);
                InsertState = false;
            }
            if (!ActionCancel && isBoundUsingTitleList)
            {
                this.EditIndex = -1; /* 入力された値は破棄します */
                DataBind();
            }
            this.ActionCancel = false;
        }

        /// <summary>
        /// The table row only takes the typed values through ExtractRows_Renew. Nothing is written
        /// to a data source, because the base update is cancelled.
        /// </summary>
        protected override void OnRowUpdating(GridViewUpdateEventArgs e)
        {
            e.Cancel = isBoundUsingTitleList;
            if (isBoundUsingTitleList) { this.RowUpdating += delegate { }; } /* Mono の GridView は、ハンドラが無いと e.Cancel でも例外を出します */
            base.OnRowUpdating(e);
            if (!ActionCancel && isBoundUsingTitleList)
            {
                ExtractRows_Renew();
                this.EditIndex = -1;
                this.InsertState = false;
                DataBind();
            }
            this.ActionCancel = false;
        }
        #endregion

        #region  イベントの中止
        /// <summary>
        /// A plain field, not ViewState, so it never outlives the request in which it was set.
        /// </summary>
        private bool ActionCancel = false; /* StopRenewAction 用のフラグ */
        #endregion

        #region DataSourceNextID プロパティ
        /// <summary>
        /// ID of an IDataSource control whose selected rows are copied into the title table once;
        /// IsBound records that the copy happened.
        /// </summary>
        [DefaultValue("")]
        [Category("Data")]
        [Bindable(true)]
        public string DataSourceNextID
        {
            get { return ViewState["DataSourceNextID"] != null ? ViewState["DataSourceNextID"].ToString() : ""; }
            set { ViewState["DataSourceNextID"] = value; }
        }

        /// <summary>
        /// For each table row, reads the editable cell values of the grid row at the same index and
        /// writes back only titles present in the extracted values whose text differs. All values
        /// are stored as strings.
        /// </summary>
        public void ExtractRows_Renew()
        {
            /* 更新を行うのは、Tableデータであり、ひもづくDataSourceは maybe View に変化されてる。
             * ここでは、View情報から、Tableに更新します。
             * View は、データ編集作業用。Table は、データ転送作業用。
            */
            for (int index = 0; index < Table.Rows.Count; index++)
            {
                OrderedDictionary RowData = ExtractRowValues(Columns, Rows[index]); /* UI From : Convert Row to ValueSet */
                foreach (String Title in TitleList)
                {
                    if (RowData[Title] != null)
                    {
                        // Comparison is by text, so a cell whose value looks the same as before
                        // leaves the row untouched.
                        if (Table.Rows[index][Title].ToString() != RowData[Title].ToString())
                        {
                            Table.Rows[index][Title] = RowData[Title].ToString();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stored in ViewState, so once set by PerformNextDataBinding the source control is not
        /// queried again on later postbacks.
        /// </summary>
        [Browsable(false)]
        public bool IsBound
        {
            get { return ViewState["IsBound"] != null ? (bool)ViewState["IsBound"] : false; }
            set { ViewState["IsBound"] = value; }
        }

        /// <summary>
        /// Runs the import before base.OnLoad raises Load, so Load handlers already see the
        /// imported rows.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            ExtensionsLoad();
            base.OnLoad(e);
        }

        /// <summary>
        /// Also runs the import here, so a DataBind called before Load still finds the table
        /// filled.
        /// </summary>
        protected override void DataBind(bool raiseOnDataBinding)
        {
            ExtensionsLoad();
            base.DataBind(raiseOnDataBinding);
        }

        /// <summary>
        /// Selects from the source control only when all of these hold: title mode is on, no import
        /// has happened yet, DataSourceNextID is non-empty, and the found control implements
        /// IDataSource. The grid's DataMember names the view, and the rows arrive in
        /// PerformNextDataBinding.
        /// </summary>
        private void ExtensionsLoad()
        {
            /* このメソッドは GridViewNext の延長機能を解析します */
            if (isBoundUsingTitleList)
            {
                if (!IsBound)
                {
                    if (DataSourceNextID != "")
                    {
                        Control SourceControl = DataBoundControlHelperFindControl(this, DataSourceNextID);
                        if (SourceControl != null)
                        {
                            if (SourceControl is IDataSource)
                            {
                                IDataSource ids = (IDataSource)SourceControl;
                                ids.GetView(this.DataMember).Select(DataSourceSelectArguments.Empty, PerformNextDataBinding);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects name/value pairs from every visible column's cell. A key produced by more than
        /// one column keeps the value of the later column.
        /// </summary>
        private OrderedDictionary ExtractRowValues(DataControlFieldCollection Columns, GridViewRow Row)
        {
            OrderedDictionary RowData = new OrderedDictionary(Columns.Count);
            foreach (DataControlField Column in Columns)
            {
                if (Column.Visible)
                {
                    OrderedDictionary CellValues = new OrderedDictionary();
                    // Each column reads the cell at its own position in the collection.
                    Column.ExtractValuesFromCell(CellValues, (DataControlFieldCell)Row.Cells[Columns.IndexOf(Column)], Row.RowState, false); /* 編集中のセルだけを読みます */
                    foreach (DictionaryEntry Entry in CellValues)
                    {
                        RowData[Entry.Key] = Entry.Value;
                    }
                }
            }
            return (RowData);
        }

        /// <summary>
        /// Fills the title table from selected data. Only a DataView result is copied, title by
        /// title as text. IsBound is set for any non-null result, so other result types also end
        /// further imports.
        /// </summary>
        protected void PerformNextDataBinding(IEnumerable data)
        {
            if (data != null)
            {
                if (data is DataView)
                {
                    this.Table.Rows.Clear(); /* Auto-Renew の場合に、残データを破棄します */
                    DataTable dt = ((DataView)data).Table;
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        DataRow dr = TableNewRow;
                        foreach (string Title in TitleList)
                        {
                            dr[Title] = dt.Rows[i][Title].ToString();
                        }
                        TableAddRow(dr);
                    }
                }
                // Set only after all rows are added.
                IsBound = true;
            }
        }

        /// <summary>
        /// Searches the naming container above the control first, then each one further up, and
        /// stops when the control is found or the page is reached. For a grid inside a user control
        /// on a page, the user control is searched first, then the page. Returns null if a
        /// container is missing before the page.
        /// </summary>
        private static Control DataBoundControlHelperFindControl(Control control, string controlID)
        {
            if (control == control.Page)
            {
                return control.FindControl(controlID);
            }
            else
            {

                Control parent = control;
                Control ctl = null;

                while (ctl == null && parent != control.Page)
                {
                    parent = parent.NamingContainer;
                    if (parent == null)
                    {
                        return null;
                    }
                    ctl = parent.FindControl(controlID);
                }
                return ctl;
            }
        }
        #endregion

        /// <summary>
        /// タイトルマップで指定したカラムに応じて挿入可能な DataTable を提供します。
        /// </summary>
        [Browsable(false)]
        public DataTable Table
        {
            // In title mode this is the session table. Otherwise the DataSource is cast to
            // DataView and its table returned.
            get
            {
                if (isBoundUsingTitleList)
                {
                    return DataView.Table;
                }
                else
                {
                    return ((DataView)this.DataSource).Table;
                }
            }
        }

        /// <summary>
        /// 同時に DataTable にあったカラムを定義した DataRow を生成します。
        /// </summary>
        [Browsable(false)]
        public DataRow TableNewRow
        {
            // Creates a detached row with the table's columns. The caller still has to add it, for
            // example through TableAddRow.
            get
            {
                if (isBoundUsingTitleList)
                {
                    return DataView.Table.NewRow();
                }
                else
                {
                    return ((DataView)this.DataSource).Table.NewRow();
                }
            }
        }

        /// <summary>
        /// Kept only on the instance, not in ViewState, so TableTitle must be assigned on every
        /// request, or title mode is off.
        /// </summary>
        private List<string> TitleList = new List<string>();

        /// <summary>
        /// コンマ区切りでタイトルを記載して、DataTableのカラムを予め作っておく
        /// </summary>
        [DefaultValue("")]
        [Bindable(true)]
        [Category("Data")]
        public string TableTitle
        {
            // Null or empty input is ignored and keeps the current list. "Name, Age ,Note" becomes
            // Name, Age and Note.
            set
            {
                if ((value != null) && (value != ""))
                {
                    this.TitleList.Clear();
                    foreach (string Title in value.Split(','))
                    {
                        this.TitleList.Add(Title.Trim());
                    }
                }
            }
            // Rebuilds the comma-joined text without spaces, so the example above reads back as
            // "Name,Age,Note".
            get
            {
                string Titles = "";
                if (TitleList.Count > 0)
                {
                    for (int i = 0; i < this.TitleList.Count; i++)
                    {
                        Titles += this.TitleList[i].Trim();
                        if (i < this.TitleList.Count - 1)
                        {
                            Titles += ",";
                        }
                    }
                }
                return (Titles);
            }
        }
    }
}
