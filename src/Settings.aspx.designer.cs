namespace EPiServer.OfficePublish
{
    public partial class Settings
    {
        protected System.Web.UI.WebControls.CheckBoxList SelectedContentChannels;

        protected System.Web.UI.HtmlControls.HtmlGenericControl NoContentChannels;

        protected System.Web.UI.WebControls.Button GenerateRegFile;
    }
}
