// Client script of the OLAP chart frame (ChartAnalysis.aspx) and its filter tree. Every action
// reloads the frame with its query changed; the services get the connection string that
// ChartAnalysis builds from the frame's Server and OLAPDatabase.
var olapMenuOpen = false;

function olapQuery() {
    var q = {}, pairs = window.location.search.substring(1).split('&');
    for (var i = 0; i < pairs.length; i++) {
        var p = pairs[i].split('=');
        if (p[0]) q[decodeURIComponent(p[0])] = decodeURIComponent((p[1] || '').replace(/\+/g, ' '));
    }
    return q;
}

function olapUrl(page, q) {
    var parts = [];
    for (var k in q) if (q[k] !== null && q[k] !== undefined) parts.push(encodeURIComponent(k) + '=' + encodeURIComponent(q[k]));
    return '/_layouts/DalteLor/' + page + '?' + parts.join('&');
}

function olapReload(frame, changes) {
    var q = olapQuery();
    for (var k in changes) q[k] = changes[k];
    window.location.href = olapUrl('ChartAnalysis.aspx', q);
}

function olapConnString(q) {
    return 'Data Source=' + q.Server + ';Catalog=' + q.OLAPDatabase + ';';
}

function olapCall(service, method, args, done) {
    var xhr = new XMLHttpRequest();
    xhr.open('POST', '/_layouts/DalteLor/' + service + '.asmx/' + method, true);
    xhr.setRequestHeader('Content-Type', 'application/json; charset=utf-8');
    xhr.onreadystatechange = function () {
        if (xhr.readyState != 4) return;
        var result = xhr.status == 200 ? JSON.parse(xhr.responseText).d : 'Exception:' + xhr.statusText;
        if (result.indexOf('Exception:') == 0) alert(result); else done(result);
    };
    xhr.send(JSON.stringify(args));
}

// A menu at the mouse position: items are [text, action] pairs.
function olapMenu(items) {
    var old = document.getElementById('olapMenu');
    if (old) old.parentNode.removeChild(old);
    var e = window.event || {}, menu = document.createElement('div');
    menu.id = 'olapMenu';
    menu.style.cssText = 'position:absolute;background:#fff;border:1px solid #999;padding:2px;font:8pt Verdana;left:' + (e.clientX || 10) + 'px;top:' + (e.clientY || 10) + 'px';
    for (var i = 0; i < items.length; i++) {
        var a = document.createElement('a');
        a.href = 'javascript:';
        a.style.display = 'block';
        a.appendChild(document.createTextNode(items[i][0]));
        a.onclick = (function (action) { return function () { menu.parentNode.removeChild(menu); action(); return false; }; })(items[i][1]);
        menu.appendChild(a);
    }
    document.body.appendChild(menu);
    olapMenuOpen = true;
    setTimeout(function () { olapMenuOpen = false; }, 0);
}

// Filters: "hierarchy!title!uniques,!captions," joined by "@"; the one of the same hierarchy is replaced.
function olapSetFilter(filters, index, hierarchy, uniques, captions) {
    var list = filters ? filters.replace(/^@/, '').split('@') : [], filter = hierarchy + '!' + hierarchy.split('.')[1].replace(/[\[\]]/g, '') + '!' + uniques + '!' + captions;
    for (var i = 0; i < list.length; i++) if (index < 0 && list[i].split('!')[0] == hierarchy) index = i;
    if (index < 0 || index >= list.length) list.push(filter); else list[index] = filter;
    return list.join('@');
}

function raiseMenu(frame, level, level2, caption, memberUnique, series, seriesUnique, value, measure, drillUpLevel, drillUpLevelName, drillDownLevel, drillDownLevelName) {
    var q = olapQuery(), items = [];
    if (drillDownLevel) items.push(['Drill down to ' + drillDownLevelName, function () {
        olapReload(frame, { CategoryLevelUnique: drillDownLevel, Filters: olapSetFilter(q.Filters, -1, level.split('.').slice(0, 2).join('.'), memberUnique + ',', caption + ',') });
    }]);
    if (drillUpLevel) items.push(['Drill up to ' + drillUpLevelName, function () { olapReload(frame, { CategoryLevelUnique: drillUpLevel }); }]);
    items.push(['Drillthrough', function () {
        window.open(olapUrl('Drillthrough.aspx', { Server: q.Server, OLAPDatabase: q.OLAPDatabase, CubeName: q.CubeName, Filters: q.Filters || '',
            DrillthroughMembers: q.DrillthroughMembers || '', MeasureUnique: q.MeasureUnique || '', CategoryLevelUnique: memberUnique,
            SeriesLevelUnique: seriesUnique }));
    }]);
    olapMenu(items);
}

function olapSortMenu(frame, sortBy) {
    olapMenu([['Sort ascending', function () { olapReload(frame, { EnableSorting: true, AscSorting: true, SortSeriesLevelUnique: sortBy }); }],
              ['Sort descending', function () { olapReload(frame, { EnableSorting: true, AscSorting: false, SortSeriesLevelUnique: sortBy }); }]]);
}

function raiseLegendMenu(frame, caption, seriesUnique, isMeasure) {
    olapSortMenu(frame, isMeasure ? '' : seriesUnique);
}

function raiseAreaMenu(frame, level, measure, measureUnique) {
    if (!olapMenuOpen) olapSortMenu(frame, '');
}

function setOLAPChart(frame) {
    olapReload(frame, { MasterChart: 1 });
}

function addInitialCategory(frame) {
    var q = olapQuery(), conn = olapConnString(q);
    olapCall('DataService', 'GetDimensionsByMeasure', { connString: conn, cubeName: q.CubeName, measure: q.MeasureUnique || '' }, function (dims) {
        var items = [], list = dims.split(';');
        for (var i = 0; i < list.length; i++) if (list[i]) (function (d) {
            items.push([d[0], function () {
                olapCall('DataService', 'GetDimensionHierarchies', { connString: conn, cubeName: q.CubeName, dimensionUnique: d[1] }, function (hs) {
                    var hItems = [], hList = hs.split(';');
                    for (var j = 0; j < hList.length; j++) if (hList[j] && hList[j] != '!!') (function (h) {
                        hItems.push([h[0], function () { olapReload(frame, { CategoryLevelUnique: h[1], RunAnalysis: 1 }); }]);
                    })(hList[j].split('#'));
                    olapMenu(hItems);
                });
            }]);
        })(list[i].split('#'));
        olapMenu(items);
    });
}

function ShowFilterDialog(frame, n, hierarchyUnique) {
    var q = olapQuery();
    olapCall('FilterService', 'GetHierarchyLevelMembers', { connString: olapConnString(q), cubeName: q.CubeName, filterUnique: hierarchyUnique, levelNumber: 0, memberUnique: null }, function (html) {
        var dialog = document.createElement('div');
        dialog.id = 'olapFilterDialog';
        dialog.style.cssText = 'position:absolute;left:10px;top:10px;background:#fff;border:1px solid #999;padding:4px;font:8pt Verdana';
        dialog.innerHTML = html + '<input type="button" value="OK" id="olapFilterOK" /> <input type="button" value="Cancel" id="olapFilterCancel" />';
        document.body.appendChild(dialog);
        document.getElementById('olapFilterCancel').onclick = function () { dialog.parentNode.removeChild(dialog); };
        document.getElementById('olapFilterOK').onclick = function () {
            var boxes = document.getElementsByName('FCB_' + hierarchyUnique), uniques = '', captions = '';
            for (var i = 0; i < boxes.length; i++) if (boxes[i].checked) { uniques += boxes[i].id.substring(2) + ','; captions += boxes[i].title + ','; }
            if (uniques) olapReload(frame, { Filters: olapSetFilter(q.Filters, n - 1, hierarchyUnique, uniques, captions) });
        };
    });
}

function filterExpandCollapse(img) {
    var childRow = img.parentNode.parentNode.nextSibling;
    while (childRow && childRow.nodeType != 1) childRow = childRow.nextSibling;
    var cell = childRow.cells[childRow.cells.length - 1], expand = img.src.indexOf('plus') >= 0;
    img.src = '/_layouts/DalteLor/Images/' + (expand ? 'minus' : 'plus') + '.gif';
    childRow.style.display = expand ? '' : 'none';
    if (expand && cell.innerHTML == '') {
        var q = olapQuery(), box = img.parentNode.getElementsByTagName('input')[0];
        olapCall('FilterService', 'GetHierarchyLevelMembers', { connString: olapConnString(q), cubeName: q.CubeName, filterUnique: box.name.substring(4),
            levelNumber: parseInt(img.name.replace('LevelNumber', ''), 10) + 1, memberUnique: cell.id.substring('ChildMembers_'.length) }, function (html) { cell.innerHTML = html; });
    }
}
