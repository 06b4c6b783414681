<%@ Page Language="C#" Inherits="GalvaTro.Nintex.Layouts.Admin.PowerActivity.PowerActivityConfig, GalvaTro.Nintex.PowerActivity" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<html>
<head>
<title>GalvaTro 4 PowerShell settings</title>
<script type="text/javascript" src="/_layouts/15/init.js"></script>
<script type="text/javascript">
    function EnableControls() {
        var asSystem = document.getElementById("<%= CheckBoxImpersonateAsSystem.ClientID %>").checked;
        document.getElementById("<%= TextBoxUserName.ClientID %>").disabled = asSystem;
        document.getElementById("<%= TextBoxPassword.ClientID %>").disabled = asSystem;
    }
    function getPowerModules() {
        PageMethods.GetPowerModules(function (names) {
            var list = document.getElementById("powerModules");
            list.innerHTML = "";
            for (var i = 0; i < names.length; i++) {
                var link = document.createElement("a");
                link.href = "/_layouts/15/NintexWorkflow/CustomActions/DOPowerActivity/EditPowerModule.aspx?name=" + encodeURIComponent(names[i]);
                link.textContent = names[i];
                list.appendChild(document.createElement("li")).appendChild(link);
            }
        });
    }
    function getConfirmationToUpdateModifiedPowerModulesString(names) {
        return "Newer versions are delivered for these PowerModules, which were changed here: " + names.join(", ") + ". Replace them?";
    }
</script>
</head>
<body onload="EnableControls(); getPowerModules();">
<form runat="server" enctype="multipart/form-data">
<asp:ScriptManager runat="server" />
<asp:Label ID="LabelMessage" runat="server" />
<asp:Label ID="LabelErrorMessage" runat="server" ForeColor="Red" />
<p>Version <asp:Label ID="LbProductVersion" runat="server" /></p>
<p>Licence: <%= IsLicenseValid ? "valid" : "not valid" %><%= IsTrial ? " (trial)" : "" %></p>
<SharePoint:InputFormCheckBox ID="CheckBoxImpersonateAsSystem" runat="server" Text="Run scripts as the system account" />
<SharePoint:InputFormControl ID="InputFormControlUserName" runat="server" LabelText="Account (DOMAIN\user)">
  <SharePoint:InputFormTextBox ID="TextBoxUserName" runat="server" />
  <asp:RequiredFieldValidator ID="RequiredFieldValidatorTextBoxUserName" runat="server" ControlToValidate="TextBoxUserName" ErrorMessage="Enter the account." />
</SharePoint:InputFormControl>
<SharePoint:InputFormControl ID="InputFormControlPassword" runat="server" LabelText="Password">
  <asp:TextBox ID="TextBoxPassword" runat="server" TextMode="Password" />
  <asp:RequiredFieldValidator ID="RequiredFieldValidatorTextBoxPassword" runat="server" ControlToValidate="TextBoxPassword" ErrorMessage="Enter the password." />
  <asp:CustomValidator ID="CustomValidatorUserPasswordCorrect" runat="server" />
</SharePoint:InputFormControl>
<SharePoint:InputFormCheckBox ID="CheckBoxImpersonatingInActivity" runat="server" Text="Designers may set an account in the action" />
<p>Designers: <SharePoint:PeopleEditor ID="peopleEditorDesigners" runat="server" /></p>
<SharePoint:InputFormSection ID="InputFormSectionPowerModules" runat="server" Title="PowerModules">
  <ul id="powerModules"></ul>
  <a href="/_layouts/15/NintexWorkflow/CustomActions/DOPowerActivity/EditPowerModule.aspx">New PowerModule</a>
  <asp:Button ID="btnImportModules" runat="server" Text="Import modules" CausesValidation="false" OnClick="btnImportModules_Click" />
  <asp:Button ID="btnImportModulesModified" runat="server" Text="Import modified modules" Visible="false" CausesValidation="false" OnClick="btnImportModulesModified_Click" />
</SharePoint:InputFormSection>
<SharePoint:InputFormSection ID="InputFormSectionSigningKey" runat="server" Title="Signing key">
  <asp:FileUpload ID="fileUploadSigningKey" runat="server" />
  <asp:Button ID="buttonImportSigningKey" runat="server" Text="Import key" CausesValidation="false" />
  <asp:Label ID="labelImportSigningKey" runat="server" />
</SharePoint:InputFormSection>
<asp:Button ID="ButtonSaveConfiguration" runat="server" Text="Save" OnClick="SaveConfigurationClicked" />
</form>
</body>
</html>
