<%@ Page Language="C#" AutoEventWireup="true" MasterPageFile="~/GARTANOMaster.Master" Inherits="GARTANO.Default" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server"><div id="content"></div></asp:Content>
