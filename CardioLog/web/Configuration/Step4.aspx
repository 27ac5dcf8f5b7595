<%@ Page Language="C#" AutoEventWireup="true" Inherits="configuration_step4" %>
<%@ Register Src="inc/WizTopl.ascx" TagName="WizTopl" TagPrefix="uc" %>
<%-- Step4.aspx?done=true is the frame that runs steps 4 and 5: it loads Step4.aspx (OMAgent) and then Step5.aspx
     (Maintenance) into its hidden frame, shows their progress from status_step4.js / status_step5.js, and takes their
     parent.next(n), parent.showerror(n, html, section) and update(n, message) calls. --%>
<html>
<head><title>CardioLog Lite Configuration Wizard - Steps 4 and 5</title>
<script type="text/javascript">
	var polling = null;
	function run(n) {
		document.getElementById('btnPrev').disabled = true;
		document.getElementById('btnNext').disabled = true;
		document.getElementById('LblError').style.display = 'none';
		document.getElementById('runFrame').src = 'Step' + n + '.aspx';
		clearInterval(polling);
		polling = setInterval(function () {
			var s = document.createElement('script');
			s.src = 'status_step' + n + '.js?r=' + Math.random();
			document.body.appendChild(s);
		}, 2000);
	}
	function update(n, message) { document.getElementById('divServiceStatus').innerHTML = 'Step ' + n + ': ' + message; }
	function next(n) {
		clearInterval(polling);
		if (n == 4) run(5); else location.href = 'Step5.aspx?done=true';
	}
	function showerror(n, html, section) {
		clearInterval(polling);
		update(n, 'failed');
		document.getElementById('LblError').innerHTML = html;
		document.getElementById('LblError').style.display = 'block';
		if (section != '') document.getElementById(section).style.display = 'block';
	}
	function gotoNextStep() { run(5); }
</script>
</head>
<body style="font-family:verdana;font-size:10pt">
	<div id="LblSuccess" runat="server" style="color:green;"></div>
	<div id="LblWarning" runat="server" style="color:#b06000;"></div>
	<div id="LblError" runat="server" style="color:red;"></div>
	<asp:PlaceHolder ID="phTreeServiceStatus" runat="server" Visible="false">
		<uc:WizTopl ID="Left1" runat="server" />
		<div class="wizSubTitle">Steps 4 and 5: Portal Tree Updates and Usage Data Processing</div>
		<p>The CardioLog Lite Scheduling Service loads the portal tree (Portal Tree Updates) and then processes the
		collected usage events (Usage Data Processing), each once.</p>
		<div id="divServiceStatus" runat="server"></div>
		<div id="divTroubleshootEvents" style="display:none">See the URL mismatches above.</div>
		<iframe id="runFrame" style="display:none"></iframe>
		<input type="button" id="btnPrev" value="Back" onclick="location.href='Step3.aspx'" />
		<input type="button" id="btnStart" value="Start" onclick="run(4)" />
		<input type="button" id="btnSkipTree" value="Skip" onclick="gotoNextStep()" />
		<input type="button" id="btnNext" value="Finish" disabled="disabled" onclick="location.href='Step5.aspx?done=true'" />
	</asp:PlaceHolder>
	<script type="text/javascript"><%= gotoNextStep %></script>
</body>
</html>
