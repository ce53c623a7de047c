<%@ WebHandler Language="C#" Class="NORRARIA.js.IconsJs" %>
