// The HTML report's script: a plain version written for this tree. A result's header shows or
// hides its summary; a coverage row marked expanded/collapsed shows or hides the rows whose
// 'childNode_<id>' class names it.
document.addEventListener('DOMContentLoaded', function () {
	function each(list, action) { Array.prototype.forEach.call(list, action); }

	function showChildren(row, visible) {
		each(document.querySelectorAll('tr.childNode_' + row.id.substring('Node_'.length)), function (child) {
			child.style.display = visible ? '' : 'none';
			showChildren(child, visible && !child.classList.contains('collapsed'));
		});
	}

	each(document.querySelectorAll('.resultHeader'), function (header) {
		header.addEventListener('click', function () { header.parentNode.classList.toggle('collapsed'); });
	});

	each(document.querySelectorAll('tr.childRow'), function (row) {
		if (!/\bchildNode_/.test(row.className))
			showChildren(row, !row.classList.contains('collapsed'));
		if (row.classList.contains('expanded') || row.classList.contains('collapsed'))
			row.addEventListener('click', function () {
				var expand = row.classList.contains('collapsed');
				row.classList.toggle('collapsed', !expand);
				row.classList.toggle('expanded', expand);
				showChildren(row, expand);
			});
	});
});
