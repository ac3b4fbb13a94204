<%@ Page Language="C#" Inherits="VELNETRA.Search.Utilities.SearchContentByPropertyAdminLayoutsPage" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<html>
<body>
<form runat="server">
<%-- Mono takes a post for a postback only when it holds __VIEWSTATE or __EVENTTARGET, and writes no __VIEWSTATE while the page has no view state. --%>
<input type="hidden" name="__EVENTTARGET" />
<asp:TextBox ID="SearchFieldTextBox" runat="server" />
<asp:DropDownList ID="AllManagedPropertiesDropDown" runat="server" />
<asp:DropDownList ID="AllSitesDropDown" runat="server" />
<asp:Button ID="DoSearchButton" runat="server" Text="Search" />
<SharePoint:SPGridView ID="gridView" runat="server" />
</form>
</body>
</html>
