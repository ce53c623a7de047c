<%@ Page Language="C#" AutoEventWireup="true" MasterPageFile="~/GARTANOMaster.Master" Inherits="GARTANO.SearchListing" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server"></asp:Content>
