<%@ Page Language="C#" Inherits="GalvaTro.Nintex.Layouts.NintexWorkflow.CustomActions.DOPowerActivity.PowerActivityImportUda, GalvaTro.Nintex.PowerActivity" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<html>
<head>
<title>Import a User Defined Action</title>
<script type="text/javascript" src="/_layouts/15/init.js"></script>
</head>
<body>
<% ClientScript.GetPostBackEventReference(this, string.Empty); %>
<form runat="server" enctype="multipart/form-data">
<asp:Panel ID="uploadPanel" runat="server">
  <SharePoint:InputFormSection ID="InputFormSectionImportUda" runat="server" Title="User Defined Action (.uda)">
    <asp:FileUpload ID="fileUploadUda" runat="server" />
    <asp:Button ID="buttonImportUda" runat="server" Text="Import" />
    <asp:Label ID="labelImportUdaMessage" runat="server" />
  </SharePoint:InputFormSection>
</asp:Panel>
<asp:Panel ID="reviewPanel" runat="server" />
</form>
</body>
</html>
