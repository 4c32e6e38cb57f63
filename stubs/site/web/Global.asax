<%@ Application Language="C#" Inherits="DemoSite.Global" %>
<%-- Stand-in for the CMS host: the demo site application, in stubs/site/Global.cs. --%>
