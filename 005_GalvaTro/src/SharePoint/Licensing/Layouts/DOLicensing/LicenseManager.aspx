<%@ Page Language="C#" Inherits="GalvaTro.SharePoint.Licensing.LicenseManager, GalvaTro.SharePoint.Licensing.Pages2013" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<html>
<head><title>Licenses</title></head>
<body>
<form runat="server" enctype="multipart/form-data">
<SharePoint:ScriptLink ID="ScriptLink1" runat="server" />
<SharePoint:SPGridView ID="spGridViewLicenses" runat="server" AutoGenerateColumns="false" EnableViewState="false" OnRowCommand="OnRowCommand">
  <Columns>
    <asp:HyperLinkField HeaderText="License" DataTextField="LicenseName" DataNavigateUrlFields="LicenseName" DataNavigateUrlFormatString="LicenseDetails.aspx?licenseName={0}" />
    <asp:BoundField HeaderText="Product" DataField="ProductName" />
    <asp:BoundField HeaderText="Expires" DataField="ExpiresAt" />
    <asp:TemplateField HeaderText="Valid">
      <ItemTemplate><asp:Image runat="server" ImageUrl='<%# GetValidationStateImageUrl((bool)Eval("IsValid")) %>' AlternateText='<%# (bool)Eval("IsValid") ? "valid" : "invalid" %>' /></ItemTemplate>
    </asp:TemplateField>
    <asp:TemplateField>
      <ItemTemplate><asp:Button runat="server" Text="Delete" CommandName="DeleteLicense" CommandArgument='<%# Eval("LicenseName") %>' /></ItemTemplate>
    </asp:TemplateField>
  </Columns>
</SharePoint:SPGridView>
<asp:FileUpload ID="fileUploadLicense" runat="server" />
<asp:Button ID="buttonUpload" runat="server" Text="Upload" />
</form>
</body>
</html>
