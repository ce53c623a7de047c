<%@ Page Language="C#" AutoEventWireup="true" MasterPageFile="~/GARTANOMaster.Master" Inherits="GARTANO.Listing" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server"></asp:Content>
