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

// The filters the report was drawn with, by the tags of the page's prefs (the page sets filters and rootId), and
// their names in the web-part form's query string.
var queryNames = { timeframe: 't', timeinterval: 'ti', timeframe_START: 'ts', timeframe_END: 'te', timeframe_TITLE: 'tt', entityname: 'en',
	entityid: 'ei', entitytree: 'et', entityurl: 'eu', customparam0: 'st', aduser: 'u', adusername: 'un', adgroup: 'g', adgroupname: 'gn' };

// Shows the current filters in the filter row: the time frame (a date range as "range"), and for the sources and the
// users and groups "Chosen" when there is a choice, else "All".
function initFilters() {
	var timeFrame = document.getElementById('timeFrame'), range = /^\d\d\/\d\d\/\d{4}$/.test(filters.timeframe_START);
	if (!range && !hasOption(timeFrame, filters.timeframe_START))
		timeFrame.options[timeFrame.options.length] = new Option(filters.timeframe_TITLE, filters.timeframe_START);
	timeFrame.value = range ? 'range' : filters.timeframe_START;
	timeFrame.setAttribute('current', timeFrame.value);
	initChoice('sourceSelect', filters.entityid != '0:' + rootId);
	initChoice('groupSelect', filters.aduser != '' || filters.adgroup != '');
	var url = document.getElementById('sourceUrlInput');
	if (url)
		url.value = filters.entityurl;
}

function hasOption(select, value) {
	for (var i = 0; i < select.options.length; i++)
		if (select.options[i].value == value)
			return true;
	return false;
}

function initChoice(id, chosen) {
	var select = document.getElementById(id);
	if (!select)
		return;
	if (!chosen)
		select.remove(1);
	select.value = chosen ? 'chosen' : 'all';
	select.setAttribute('current', select.value);
}

// Redraws the report with the changed filters: posts them as the page's prefs, or, in the web-part form, reloads the
// page with them in the query string.
function setFilters(changes) {
	for (var tag in changes)
		filters[tag] = changes[tag];
	if (isWebPart) {
		var query = location.search.substring(1).split('&'), kept = [];
		for (var i = 0; i < query.length; i++)
			if (query[i] != '' && !isQueryName(query[i].split('=')[0]))
				kept.push(query[i]);
		for (var tag in queryNames)
			kept.push(queryNames[tag] + '=' + encodeURIComponent(filters[tag]));
		location.search = '?' + kept.join('&');
		return;
	}
	var prefs = '<prefs>';
	for (var tag in queryNames)
		prefs += '<' + tag + '>' + filters[tag].replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;') + '</' + tag + '>';
	document.getElementById('currentPreferences').value = prefs + '</prefs>';
	document.forms[0].submit();
}

function isQueryName(name) {
	for (var tag in queryNames)
		if (queryNames[tag] == name)
			return true;
	return false;
}

// The time frame select: the last 30 days, or a date range asked for.
function timeFrameChanged(select) {
	if (select.value != 'range')
		return setFilters({ timeframe: '0', timeframe_START: select.value, timeframe_END: 'today', timeframe_TITLE: select.options[select.selectedIndex].text });
	var start = prompt('From (dd/mm/yyyy):', ''), end = start ? prompt('To (dd/mm/yyyy):', '') : null;
	if (!end)
		return select.value = select.getAttribute('current');
	setFilters({ timeframe: '0', timeframe_START: start, timeframe_END: end, timeframe_TITLE: start + ' - ' + end });
}

// The sources select: all the portal, or an item chosen in the tree chooser, which hands it to callFromTree.
function sourceChanged(select) {
	if (select.value == 'all')
		return setFilters({ entityid: '0:' + rootId, entityname: 'All', entitytree: '0' });
	select.value = select.getAttribute('current');
	window.open('../Tree/treesChooserCont.aspx', 'chooser', 'width=400,height=500');
}

function callFromTree(type, id, title) {
	setFilters({ entityid: '0:' + id, entityname: title, entitytree: '0' });
}

// The url filter of the reports by url.
function urlChanged(input) {
	setFilters({ entityid: 'static', entityurl: input.value });
}

// The users and groups select: all users, or the users and groups chosen in ADChooser.aspx (entries type:id, names).
function groupChanged(select) {
	if (select.value == 'all')
		return setFilters({ aduser: '', adusername: '', adgroup: '', adgroupname: '' });
	select.value = select.getAttribute('current');
	var chooser = window.open('../ReportCenter/ADChooser.aspx', 'adChooser', 'width=400,height=500');
	chooser.dialogArguments = { callback: adChosen };
}

function adChosen(chosen) {
	var ids = { user: [], group: [] }, names = { user: [], group: [] };
	for (var i = 0; i < chosen.length; i++) {
		var entry = chosen[i].value.split(':');
		ids[entry[0]].push(entry[1]);
		names[entry[0]].push(chosen[i].text);
	}
	setFilters({ aduser: ids.user.join(','), adusername: names.user.join(','), adgroup: ids.group.join(','), adgroupname: names.group.join(',') });
}
