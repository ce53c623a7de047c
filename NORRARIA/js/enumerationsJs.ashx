<%@ WebHandler Language="C#" Class="NORRARIA.js.EnumerationsJs" %>
