<%@ Application Language="C#" Inherits="DemoSite.Global" %>
