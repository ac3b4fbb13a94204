<%@ Page Language="C#" Inherits="VELNETRA.Search.Utilities.DisplayAllKnownPropertiesForContentAdminLayoutsPage" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<html>
<body>
<form runat="server">
<SharePoint:SPGridView ID="gridView" runat="server" />
</form>
</body>
</html>
