<%@ Page Language="C#" Inherits="GalvaTro.Nintex.PowerActivityAdapterDialog, GalvaTro.Nintex.PowerActivity" %>
<html>
<head>
<title>GalvaTro 4 PowerShell</title>
<script type="text/javascript" src="/_layouts/15/init.js"></script>
</head>
<body>
<form runat="server">
<asp:ScriptManager runat="server" />
<p>GalvaTro 4 PowerShell<%= IsTrial ? " (trial)" : "" %></p>
</form>
</body>
</html>
