<%@ Page Language="C#" %>
<%@ Import Namespace="System.Data" %>
<%@ Register TagPrefix="gvn" Namespace="System.Web.UI.WebControls" Assembly="GridViewNext" %>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!IsPostBack)
        {
            AddFruit("apple", "3");
            AddFruit("pear", "5");
        }
        if (Locked.Checked)
        {
            Fruits.RowInserting += Lock;
            Fruits.RowEditing += Lock;
            Fruits.RowUpdating += Lock;
            Fruits.RowDeleting += Lock;
            Fruits.RowCancelingEdit += Lock;
        }
    }

    void AddFruit(string name, string qty)
    {
        DataRow row = Fruits.TableNewRow;
        row["Name"] = name;
        row["Qty"] = qty;
        Fruits.TableAddRow(row);
    }

    protected void Fruits_RowInserting(object sender, EventArgs e)
    {
        Message.Text = "RowInserting";
    }

    // 「Lock」がチェックされているとき、ページのハンドラがグリッドの動作を止めます。
    void Lock(object sender, EventArgs e)
    {
        Fruits.StopRenewAction();
        Message.Text = "Locked: " + e.GetType().Name;
    }

    protected void AddBanana_Click(object sender, EventArgs e)
    {
        AddFruit("banana", "7");
    }

    protected void RemoveFirst_Click(object sender, EventArgs e)
    {
        Fruits.TableDeleteRow(0);
    }

    // TableTitle の無い GridViewNext は、渡された DataView の Table をそのまま見せます。
    protected void Page_PreRender(object sender, EventArgs e)
    {
        Report.DataSource = new DataView(Fruits.Table.Copy());
        DataRow total = Report.TableNewRow;
        total["Name"] = "rows in Table";
        total["Qty"] = Report.Table.Rows.Count;
        Report.Table.Rows.Add(total);
        Report.DataBind();
    }
</script>
<html>
<head><title>GridViewNext example</title></head>
<body>
<form id="Form1" runat="server">
    <h2>Fruits: TableTitle="Name, Qty"</h2>
    <asp:CheckBox ID="Locked" runat="server" Text="Lock (the page's handlers call StopRenewAction)" />
    <asp:Label ID="Message" runat="server" EnableViewState="false" />
    <gvn:GridViewNext ID="Fruits" runat="server" TableTitle="Name, Qty" AutoGenerateColumns="false"
        ShowHeaderWhenEmpty="true" OnRowInserting="Fruits_RowInserting">
        <Columns>
            <asp:BoundField DataField="Name" HeaderText="Name" />
            <asp:BoundField DataField="Qty" HeaderText="Qty" />
            <asp:CommandField ShowEditButton="true" ShowDeleteButton="true" />
            <asp:TemplateField>
                <HeaderTemplate><asp:Button ID="Insert" runat="server" CommandName="Insert" Text="Insert" /></HeaderTemplate>
            </asp:TemplateField>
        </Columns>
    </gvn:GridViewNext>
    <asp:Button ID="AddBanana" runat="server" Text="TableAddRow: banana" OnClick="AddBanana_Click" />
    <asp:Button ID="RemoveFirst" runat="server" Text="TableDeleteRow(0)" OnClick="RemoveFirst_Click" />

    <h2>Table of Fruits, through a GridViewNext without TableTitle</h2>
    <gvn:GridViewNext ID="Report" runat="server" />

    <h2>Stock: DataSourceNextID="StockSource", AutoInsert="true"</h2>
    <asp:SqlDataSource ID="StockSource" runat="server" ProviderName="Mono.Data.Sqlite"
        ConnectionString="Data Source=|DataDirectory|/stock.db" SelectCommand="SELECT * FROM Stock" />
    <gvn:GridViewNext ID="Stock" runat="server" TableTitle="Name, Qty" DataSourceNextID="StockSource"
        AutoInsert="true" AutoGenerateColumns="false">
        <Columns>
            <asp:BoundField DataField="Name" HeaderText="Name" />
            <asp:BoundField DataField="Qty" HeaderText="Qty" />
            <asp:CommandField ShowEditButton="true" ShowDeleteButton="true" />
        </Columns>
    </gvn:GridViewNext>

    <h2>Shelf: DataSourceID="StockSource", a plain GridView</h2>
    <gvn:GridViewNext ID="Shelf" runat="server" TableTitle="Name" DataSourceID="StockSource" />
</form>
</body>
</html>
