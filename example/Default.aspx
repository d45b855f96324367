<%@ Page Language="C#" %>
<%@ Register TagPrefix="lx" Namespace="Lorlevo.SPS2010.WebParts.BriteLix" Assembly="BriteLix" %>
<%@ Register TagPrefix="sp" Namespace="Microsoft.SharePoint.WebPartPages" Assembly="Microsoft.SharePoint" %>
<script runat="server">
    void Page_PreInit(object sender, EventArgs e) { Pane.SelectedWebPart = Ticker; }
</script>
<html>
<head><title>BriteLix</title></head>
<body>
<form runat="server">
<table><tr>
<td style="vertical-align: top; width: 400px">
<lx:BriteLix ID="Ticker" runat="server" SimpleMode="true" ListName="News" TitleField="Title"
    DateField="Start Date" EndDateField="End Date" DescriptionField="Body" DescrCount="120"
    ImageField="Picture" GroupBy="Start Date" SortDir="Asc" ListTypeName="Announcements"
    StartShowDateField="Display Start" EndShowDateField="Display End" ShowInTickerField="Show In Ticker" />
</td>
<td style="vertical-align: top"><sp:ToolPane ID="Pane" runat="server" /></td>
</tr></table>
</form>
</body>
</html>
