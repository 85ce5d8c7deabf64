// Support menu on a finding's heading. When the plan allows support cases (the layout then holds
// [data-support-available]), right-clicking the heading that carries [data-finding-id], or
// pressing Enter or the menu key on it, opens a small menu that starts a support case about the
// finding on /support?fund=<id>. Without support the heading is left as it is.
(function () {
    if (!document.querySelector("[data-support-available]")) return;

    var open = null;

    function close() {
        if (!open) return;
        open.menu.remove();
        open.heading.setAttribute("aria-expanded", "false");
        open = null;
    }

    function link(text, href) {
        var a = document.createElement("a");
        a.setAttribute("role", "menuitem");
        a.href = href;
        a.textContent = text;
        return a;
    }

    function show(heading, focus) {
        close();
        var id = heading.getAttribute("data-finding-id");
        var menu = document.createElement("div");
        menu.className = "support-menu";
        menu.setAttribute("role", "menu");
        menu.appendChild(link("Opret supportsag om dette fund", "/support?fund=" + encodeURIComponent(id)));
        menu.appendChild(link("Se jeres supportsager", "/support"));
        heading.insertAdjacentElement("afterend", menu);
        heading.setAttribute("aria-expanded", "true");
        open = { heading: heading, menu: menu };
        if (focus) menu.querySelector("a").focus();
    }

    Array.prototype.forEach.call(document.querySelectorAll("[data-finding-id]"), function (heading) {
        if (!heading.getAttribute("data-finding-id")) return;
        if (!heading.hasAttribute("tabindex")) heading.setAttribute("tabindex", "0");
        heading.setAttribute("aria-haspopup", "menu");
        heading.setAttribute("aria-expanded", "false");
        heading.title = "Højreklik for support om dette fund";

        heading.addEventListener("contextmenu", function (event) {
            event.preventDefault();
            show(heading, event.button !== 2);
        });
        heading.addEventListener("keydown", function (event) {
            if (event.key !== "Enter") return;
            event.preventDefault();
            if (open && open.heading === heading) close(); else show(heading, true);
        });
    });

    document.addEventListener("click", function (event) {
        if (open && !open.menu.contains(event.target)) close();
    });
    document.addEventListener("keydown", function (event) {
        if (event.key === "Escape" && open) {
            var heading = open.heading;
            close();
            heading.focus();
        }
    });
})();
