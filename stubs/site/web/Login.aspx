<%@ Page Language="C#" %>
<%-- Stand-in for the CMS host: the demo site's login. --%>
<script runat="server">
    protected string Message = string.Empty;

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        if (Request.HttpMethod == "POST")
        {
            if (Membership.ValidateUser(Request.Form["username"], Request.Form["password"]))
            {
                FormsAuthentication.RedirectFromLoginPage(Request.Form["username"], false);
                return;
            }
            Message = "Wrong user name or password.";
        }
    }
</script>
<!DOCTYPE html>
<html>
<head><title>Log in</title></head>
<body>
    <form method="post" action="Login.aspx<%= Request.Url.Query %>">
        <p><%= Message %></p>
        <input type="text" name="username" />
        <input type="password" name="password" />
        <input type="submit" value="Log in" />
    </form>
</body>
</html>
