<%@ Application Inherits="NORRARIA.Global" Language="C#" %>
