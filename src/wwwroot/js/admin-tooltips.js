// Help tips: shows data-tooltip (when help tips are on) and data-info (always) texts in #admin-tip; both on/off states are kept in localStorage.
(function () {
    function stored(key, dflt) {
        try { var v = localStorage.getItem(key); return v === null ? dflt : v === 'true'; } catch (e) { return dflt; }
    }
    function store(key, on) { try { localStorage.setItem(key, on ? 'true' : 'false'); } catch (e) { } }

    var enabled = false;
    function tip() { return document.getElementById('admin-tip'); }
    function hide() { var t = tip(); if (t) t.style.display = 'none'; }
    function source(el) {
        for (; el && el.getAttribute; el = el.parentElement) {
            if (el.getAttribute('data-info')) return { el: el, text: el.getAttribute('data-info') };
            if (enabled && el.getAttribute('data-tooltip')) return { el: el, text: el.getAttribute('data-tooltip') };
        }
        return null;
    }
    document.addEventListener('mouseover', function (e) {
        var s = source(e.target), t = tip();
        if (!t) return;
        if (!s) { hide(); return; }
        t.textContent = s.text;
        t.style.display = 'block';
        var r = s.el.getBoundingClientRect();
        var x = Math.max(4, Math.min(r.left, window.innerWidth - t.offsetWidth - 4));
        var y = r.bottom + 6;
        if (y + t.offsetHeight > window.innerHeight) y = Math.max(4, r.top - t.offsetHeight - 6);
        t.style.left = x + 'px';
        t.style.top = y + 'px';
    });
    document.addEventListener('click', hide, true);

    window.adminTooltips = {
        load: function () { return stored('vn.adminTooltips', false); },
        save: function (on) { store('vn.adminTooltips', on); },
        apply: function (on) {
            enabled = !!on;
            document.documentElement.setAttribute('data-admin-tooltips', enabled ? 'on' : 'off');
            if (!enabled) hide();
        }
    };
    window.tileTooltips = {
        load: function () { return stored('vn.tileTooltips', true); },
        save: function (on) { store('vn.tileTooltips', on); }
    };
})();
