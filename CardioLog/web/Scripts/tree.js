// The portal tree pages (Tree/TreeViewer.aspx, Tree/treesChooser.aspx) and the branches Tree/TreeWF.aspx draws: each
// item is a <nobr> (id in oid) followed by its branch <ul>; the page sets treeType and userName.
var selected = null;

// The item the current event is on.
function item() {
	var el = window.event.target;
	while (el.nodeName != 'NOBR')
		el = el.parentNode;
	return el;
}

// The page the tree hands its items to: the frame's parent (the console home's callFromTree) or the chooser's opener.
function caller() {
	if (parent != window && parent.callFromTree)
		return parent;
	return top.opener && top.opener.callFromTree ? top.opener : null;
}

// The item's name (the root's text, without its count).
function title(el) {
	return el.getAttribute('name') || el.textContent.replace(/\u200e\(\d+\)/, '').trim();
}

function get(query) {
	var request = new XMLHttpRequest();
	request.open('GET', query + '&treeType=' + treeType + '&userName=' + encodeURIComponent(userName), false);
	request.send(null);
	return request.responseText;
}

// Opens or closes the item's branch, filling it from TreeWF.aspx the first time.
function tl(el, id) {
	var ul = el.nextSibling;
	ul.style.display = ul.style.display == 'none' ? '' : 'none';
	if (el.getAttribute('state') == '0') {
		el.setAttribute('state', '1');
		ul.innerHTML = get('TreeWF.aspx?action=get&id=' + id);
	}
}

// Selects the clicked item and hands it (type, id, title) to the caller.
function c() {
	var el = item(), to = caller();
	if (selected)
		selected.style.backgroundColor = '';
	selected = el;
	el.style.backgroundColor = '#c8d8f0';
	if (to)
		to.callFromTree(el.getAttribute('type') || el.parentNode.getAttribute('type'), el.getAttribute('oid'), title(el), el);
}

// The icon's click selects its item once.
function ic() {
	window.event.stopPropagation();
	c();
}

// Chooses the double-clicked item and closes the chooser.
function s() {
	c();
	if (top.opener)
		top.close();
}

// The item's actions that TreeData.aspx offers: rename, and in a personal tree a new folder under it or its removal.
// The branch that changed is drawn again from a cleared cache (the page again for the root's name).
function cm() {
	window.event.preventDefault();
	var el = item(), id = el.getAttribute('oid'), name = title(el);
	var action = treeType == 1 ? prompt('Action (rename, new folder, remove):', 'rename') : 'rename', query;
	if (action == 'rename' && (name = prompt('New name:', name)) != null)
		query = 'action=rename&id=' + id + '&name=' + encodeURIComponent(name);
	else if (action == 'new folder' && (name = prompt('Folder name:', '')))
		query = 'action=add&entityType=Folder&entityUrl=&entityParentId=' + id + '&entityName=' + encodeURIComponent(name);
	else if (action == 'remove' && confirm('Remove ' + name + '?'))
		query = 'action=remove&entityId=' + id;
	else
		return;
	var status = /<STATUS id='-1'>([^<]*)/.exec(get('TreeData.aspx?' + query));
	if (status)
		alert(status[1]);
	get('TreeWF.aspx?action=clear');
	var branch = action == 'new folder' ? el : el.parentNode.parentNode.previousSibling;
	if (branch.nodeName != 'NOBR')
		return location.reload();
	branch.setAttribute('state', '0');
	branch.nextSibling.style.display = 'none';
	tl(branch, branch.getAttribute('oid'));
}
