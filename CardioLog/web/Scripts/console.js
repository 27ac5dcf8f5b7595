// The console home: opens what is chosen in the reports and administration trees in the report frame.
var pages = {
	'Report': 'ReportCenter/index.aspx?entityId=',
	'Product License': 'Management/ProductLicense/default.aspx?',
	'CardioLog Lite Config Wizard': 'Configuration/Step1.aspx?',
	'Reporting Data': 'Management/ReportData/ReportData.aspx?',
	'Monitoring_Service': 'Management/Services/editService.aspx?serviceId=',
	'Monitoring Dashboard': 'Management/Monitor/default.aspx?',
	'Url Mappings': 'Management/UrlMappings/UrlMappings.aspx?selectedItem=',
	'Service': 'Management/Services/editService.aspx?serviceId='
};

function callFromTree(type, id, title, el) {
	document.getElementById('reportFrame').src = (pages[type] || '') + encodeURIComponent(id);
}

function toggleFolder(name) {
	var folder = document.getElementById(name);
	folder.style.display = folder.style.display == 'none' ? '' : 'none';
}

// Adds a template to the "new report from template" list (TreeData.aspx?action=getTemplates answers these calls).
var baseTemplates = [];
function createBaseTemplate(id, name) {
	baseTemplates.push({ id: id, name: name });
}
