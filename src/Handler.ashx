<%@ WebHandler Language="C#" Class="EPiServer.OfficePublish.MetaWeblogAPIService" %>
