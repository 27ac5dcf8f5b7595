// The Report Center's controls: each control's data as GenerateReports gave it, Excel and web-part export, help boxes.
var controls = {};

function Control(realId, id, kind, title, xml) {
	this.realId = realId;
	this.id = id;
	this.kind = kind;
	this.title = title;
	this.xml = xml;
	controls[id] = this;
}

// Opens the export form and, once it is loaded, posts the control's call to Export.aspx, which answers the workbook.
function exportToExcel(id) {
	var c = controls[id];
	var w = window.open('../Data/exportForm.aspx?controlId=' + id + '&entityId=' + reportId);
	w.onload = function () {
		var f = w.document.forms['exportForm'];
		f.elements['xml'].value = '<calls>' + c.xml + '</calls>';
		f.elements['username'].value = userName;
		f.elements['entityId'].value = reportId;
		f.elements['treeType'].value = 1;
		f.elements['exportTitle'].value = c.title;
		f.submit();
	};
}

function exportToWebPart(id) {
	var c = controls[id];
	window.location.href = 'exportWP.aspx?entityId=' + reportId + '&controlId=' + c.realId + '&controlType=' + c.kind + '&frameless=false&title=' + encodeURIComponent(c.title);
}

function showHelp(helpId, descId, text, aboutId, wpFlag) {
	document.getElementById(descId).innerHTML = text;
	document.getElementById(helpId).style.display = '';
}

function clearHelp() {
	document.getElementById('graphHelp').style.display = 'none';
	document.getElementById('tableHelp').style.display = 'none';
}
