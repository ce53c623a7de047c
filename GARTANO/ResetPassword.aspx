<%@ Page Language="C#" AutoEventWireup="true" Inherits="GARTANO.ResetPassword" %>
<!DOCTYPE html>
<html><head><title>CyviRel Web Access</title></head>
<body><form id="formResetPassword" runat="server">
<asp:Table ID="tblResetPassword" runat="server">
<asp:TableRow ID="cyvirelLogo" runat="server"><asp:TableCell ColumnSpan="2">CyviRel Web Access</asp:TableCell></asp:TableRow>
<asp:TableRow ID="forgotPasswordTitle" runat="server"><asp:TableCell ColumnSpan="2"><h1><asp:Literal ID="litTitle" runat="server" /></h1></asp:TableCell></asp:TableRow>
<asp:TableRow runat="server"><asp:TableCell ColumnSpan="2"><asp:Literal ID="litInstructions" runat="server" /></asp:TableCell></asp:TableRow>
<asp:TableRow ID="rowUsername" runat="server"><asp:TableCell><asp:Label ID="lblUsername" runat="server" /></asp:TableCell>
<asp:TableCell><asp:TextBox ID="txtUsername" runat="server" /><asp:Literal ID="litEnteredUsername" runat="server" /></asp:TableCell></asp:TableRow>
<asp:TableRow ID="rowOr" runat="server"><asp:TableCell ColumnSpan="2"><asp:Literal ID="litOr" runat="server" /></asp:TableCell></asp:TableRow>
<asp:TableRow ID="rowEmail" runat="server"><asp:TableCell><asp:Label ID="lblEmailAddress" runat="server" /></asp:TableCell>
<asp:TableCell><asp:TextBox ID="txtEmailAddress" runat="server" /><asp:Literal ID="litEnteredEmailAddress" runat="server" /></asp:TableCell></asp:TableRow>
<asp:TableRow ID="resetbutton" runat="server"><asp:TableCell ColumnSpan="2"><asp:Button ID="btnResetPassword" runat="server" OnClick="ResetPassword_Click" /></asp:TableCell></asp:TableRow>
<asp:TableRow ID="rowRequestSent" runat="server"><asp:TableCell ColumnSpan="2"><asp:Literal ID="litRequestSent2" runat="server" /></asp:TableCell></asp:TableRow>
<asp:TableRow runat="server"><asp:TableCell ColumnSpan="2"><asp:Literal ID="litError" runat="server" /></asp:TableCell></asp:TableRow>
</asp:Table>
</form></body></html>
