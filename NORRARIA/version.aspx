<%@ Page Language="C#" AutoEventWireup="true" Inherits="NORRARIA.version" %>
<!DOCTYPE html>
<html><head><title>Version</title></head>
<body><%= System.Configuration.ConfigurationManager.AppSettings["MFVersion"] %></body></html>
