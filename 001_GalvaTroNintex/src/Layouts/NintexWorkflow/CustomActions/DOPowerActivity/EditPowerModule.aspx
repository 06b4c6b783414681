<%@ Page Language="C#" Inherits="GalvaTro.Nintex.Layouts.NintexWorkflow.CustomActions.DOPowerActivity.EditPowerModule, GalvaTro.Nintex.PowerActivity" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<html>
<head>
<title>PowerModule</title>
<script type="text/javascript" src="/_layouts/15/init.js"></script>
<script type="text/javascript">
    var powerGui = null;
    function startPowerGui() {
        powerGui.edit(document.getElementById("<%= ScriptContent.ClientID %>"));
    }
    function close(result, value) {
        commonModalDialogClose(result, value);
    }
    function saved() {
        close(SP.UI.DialogResult.OK, "saved");
    }
    function deleted() {
        close(SP.UI.DialogResult.OK, "deleted");
    }
</script>
</head>
<body>
<form runat="server">
<p>Name <SharePoint:InputFormTextBox ID="textBoxName" runat="server" />
  <asp:RequiredFieldValidator ID="requiredFieldValidatorName" runat="server" ControlToValidate="textBoxName" ErrorMessage="Enter a name." />
  <asp:CustomValidator ID="customValidatorName" runat="server" ControlToValidate="textBoxName" ErrorMessage="A PowerModule of this name exists already." /></p>
<textarea id="ScriptContent" runat="server" rows="20" cols="100"></textarea>
<asp:CustomValidator ID="CustomValidatorScript" runat="server" OnServerValidate="CustomValidatorScript_ServerValidate" ErrorMessage="Enter the script." />
</form>
</body>
</html>
