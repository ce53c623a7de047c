<%@ Page Language="C#" AutoEventWireup="true" ContentType="text/css" Inherits="NORRARIA.css.custom" %>
/* Site-specific styles of NORRARIA's pages. */
body { font-family: sans-serif; }
