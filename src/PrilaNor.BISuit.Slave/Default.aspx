<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="PrilaNor.BISuit.Slave.Default" %>
<!DOCTYPE html>
<html>
<head><title>BISuit Service Slave Node</title></head>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
