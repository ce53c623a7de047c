<%@ Page Language="C#" AutoEventWireup="true" MasterPageFile="~/GARTANOMaster.Master" Inherits="GARTANO.CustomNavigator" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server"></asp:Content>
