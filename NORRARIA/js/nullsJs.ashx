<%@ WebHandler Language="C#" Class="NORRARIA.js.NullsJs" %>
