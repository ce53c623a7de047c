<%@ WebHandler Language="C#" Class="GARTANO.js.EnumerationsJs" %>
