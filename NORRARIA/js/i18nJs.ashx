<%@ WebHandler Language="C#" Class="NORRARIA.js.I18nJs" %>
