<%@ Page Language="C#" MasterPageFile="~/EPiServer/CMS/MasterPages/ShellSettings.Master" %>
<%-- Stand-in for the CMS host: the demo site's start page. --%>
<asp:Content ContentPlaceHolderID="FullRegion" runat="server">
    <p>Signed in as <%= User.Identity.Name %>.</p>
</asp:Content>
