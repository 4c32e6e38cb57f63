<%@ Page Language="C#" Inherits="EPiServer.OfficePublish.Settings" %>
<asp:Content ContentPlaceHolderID="FullRegion" runat="server">
    <p>Blog address for the word processor: <%= HandlerUrl %></p>
    <p><a href="<%= ModuleHelpUrl %>">Help</a></p>
    <asp:CheckBoxList ID="SelectedContentChannels" runat="server" />
    <p id="NoContentChannels" runat="server">There are no content channels to publish to.</p>
    <asp:Button ID="GenerateRegFile" runat="server" Text="Download registry file" />
</asp:Content>
