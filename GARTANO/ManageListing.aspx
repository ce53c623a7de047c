<%@ Page Language="C#" AutoEventWireup="true" MasterPageFile="~/GARTANOMaster.Master" Inherits="GARTANO.ManageListing" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server"></asp:Content>
