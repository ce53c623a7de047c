<%@ Page Language="C#" AutoEventWireup="false" Inherits="GARTANO.openfile" %>
