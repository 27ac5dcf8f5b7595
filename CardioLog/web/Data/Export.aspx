<%@ Page Language="C#" AutoEventWireup="true" Inherits="CardioLog.Data.export" ContentType="application/vnd.ms-excel" EnableViewState="false" %><% Response.AddHeader("Content-Disposition", "attachment; filename=\"" + FileName + "." + (Format == "xml" ? "xls" : Format) + "\""); %><?xml version="1.0"?>
<?mso-application progid="Excel.Sheet"?>
<Workbook id="root" runat="server" xmlns="urn:schemas-microsoft-com:office:spreadsheet">
	<DocumentProperties xmlns="urn:schemas-microsoft-com:office:office">
		<Company id="company" runat="server" />
		<Created id="created" runat="server" />
	</DocumentProperties>
	<Styles>
		<Style ss:ID="Default" ss:Name="Normal"><Font ss:FontName="Arial" ss:Size="10" /></Style>
		<Style ss:ID="s30"><Font ss:FontName="Arial" ss:Size="12" ss:Bold="1" /></Style>
		<Style ss:ID="s31"><Font ss:FontName="Arial" ss:Bold="1" /><Interior ss:Color="#C0C0C0" ss:Pattern="Solid" /></Style>
		<Style ss:ID="s32"><Alignment ss:Vertical="Top" ss:WrapText="1" /></Style>
		<Style ss:ID="s33"><NumberFormat ss:Format="General" /></Style>
		<Style ss:ID="s34"><NumberFormat ss:Format="dd/mm/yyyy" /></Style>
		<Style ss:ID="s35"><Font ss:FontName="Arial" ss:Bold="1" /><Interior ss:Color="#C0C0C0" ss:Pattern="Solid" /></Style>
	</Styles>
</Workbook>
