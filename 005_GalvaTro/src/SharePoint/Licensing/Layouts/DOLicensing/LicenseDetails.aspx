<%@ Page Language="C#" Inherits="GalvaTro.SharePoint.Licensing.Layouts.DOLicensing.LicenseDetails, GalvaTro.SharePoint.Licensing.Pages2013" %>
<html>
<head><title>License details</title></head>
<body>
<h1><asp:Label ID="labelProductNameInfo" runat="server" /></h1>
<table>
  <tr><td>License ID</td><td><asp:Label ID="labelLicenseId" runat="server" /></td></tr>
  <tr><td>Product</td><td><asp:Label ID="labelProductName" runat="server" /></td></tr>
  <tr><td>Version</td><td><asp:Label ID="labelProductVersion" runat="server" /></td></tr>
  <tr><td>Type</td><td><asp:Label ID="labelLicenseType" runat="server" /></td></tr>
  <tr><td>Expires</td><td><asp:Label ID="labelExpiresAt" runat="server" /></td></tr>
  <tr><td>Issued to</td><td><asp:Label ID="labelIssuedTo" runat="server" /></td></tr>
  <tr><td>Issued at</td><td><asp:Label ID="labelIssuedAt" runat="server" /></td></tr>
  <tr><td>Issued by</td><td><asp:Label ID="labelIssuedBy" runat="server" /></td></tr>
  <tr><td>Licensed machines</td><td><asp:BulletedList ID="listLicensedMachines" runat="server" /></td></tr>
  <tr><td>Validity</td><td><asp:Image ID="ImageIsValid" runat="server" /> <asp:Label ID="labelIsValid" runat="server" /></td></tr>
  <tr><td>Validation</td><td><asp:Label ID="labelValidationError" runat="server" /></td></tr>
</table>
</body>
</html>
