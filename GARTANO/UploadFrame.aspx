<%@ Page Language="C#" AutoEventWireup="true" Inherits="GARTANO.UploadFrame" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server"><title>Upload</title></head>
<body>
<form id="form1" runat="server">
<input type="file" id="file" runat="server" />
<input type="submit" value="Upload" />
<div id="errorText" runat="server"></div>
</form>
<script type="text/javascript">
var uploadType = "<%= UploadTypeParameter %>";
var fileUpload = <%= Newtonsoft.Json.JsonConvert.SerializeObject(FileUpload) %>;
var objectVersion = <%= SerializedObjectVersion ?? "null" %>;
var duplicateFiles = <%= SerializedduplicateFiles ?? "null" %>;
</script>
</body>
</html>
