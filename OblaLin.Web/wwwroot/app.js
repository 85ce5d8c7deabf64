// Page behaviour that the server-rendered markup leaves to the browser: the copy buttons next to
// scripts, and the remembered open/closed state of the menu groups.
(function () {
    // A button.copy[data-copy] copies the text of the element whose id is its data-copy value
    // (the pre holding the fix or GRANT script). Over plain http the clipboard API is missing, so
    // the text is selected and copied the older way; if that fails too it stays selected.
    function copy(button) {
        var source = document.getElementById(button.getAttribute("data-copy"));
        if (!source) return;
        var text = source.textContent;

        function done(copied) {
            var label = button.getAttribute("data-label") || button.textContent;
            button.setAttribute("data-label", label);
            button.textContent = copied ? "Kopieret" : "Markeret – tryk Ctrl+C";
            setTimeout(function () { button.textContent = label; }, 2000);
        }

        function select() {
            var range = document.createRange();
            range.selectNodeContents(source);
            var selection = window.getSelection();
            selection.removeAllRanges();
            selection.addRange(range);
            var copied = false;
            try { copied = document.execCommand("copy"); } catch (e) { copied = false; }
            if (copied) selection.removeAllRanges();
            done(copied);
        }

        if (navigator.clipboard && window.isSecureContext) {
            navigator.clipboard.writeText(text).then(function () { done(true); }, select);
        } else {
            select();
        }
    }

    document.addEventListener("click", function (event) {
        var button = event.target.closest && event.target.closest("button.copy[data-copy]");
        if (button) copy(button);
    });

    // Menu groups: the server opens the group of the current page. A group the user opens or
    // closes keeps that state on the next pages, except that the group holding the current
    // page's link always stays open.
    var key = "oblalin-nav";

    function load() {
        try { return JSON.parse(localStorage.getItem(key)) || {}; } catch (e) { return {}; }
    }

    function save(state) {
        try { localStorage.setItem(key, JSON.stringify(state)); } catch (e) { /* not remembered */ }
    }

    var groups = document.querySelectorAll("details.nav-group[data-nav-group]");
    var state = load();
    Array.prototype.forEach.call(groups, function (group) {
        var name = group.getAttribute("data-nav-group");
        if (state[name] === true) group.open = true;
        else if (state[name] === false && !group.querySelector("a.active")) group.open = false;

        var summary = group.querySelector("summary");
        if (!summary) return;
        // The click comes before the details element toggles, so the new state is the opposite.
        summary.addEventListener("click", function () {
            var current = load();
            current[name] = !group.open;
            save(current);
        });
    });
})();
