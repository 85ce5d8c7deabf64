// Light or dark theme: the saved choice, else the system setting. Runs in <head>, before the body
// renders, so the page never flashes in the wrong theme. The choice is kept in localStorage as
// "light" or "dark" and set as data-theme on <html>, which app.css reads.
(function () {
    var key = "oblalin-theme";
    var root = document.documentElement;

    function saved() {
        try { return localStorage.getItem(key); } catch (e) { return null; }
    }

    function apply(theme) {
        root.setAttribute("data-theme", theme);
        var button = document.querySelector("[data-theme-toggle]");
        if (button) button.setAttribute("aria-pressed", theme === "dark" ? "true" : "false");
    }

    var theme = saved();
    if (theme !== "light" && theme !== "dark") {
        theme = window.matchMedia && window.matchMedia("(prefers-color-scheme: dark)").matches ? "dark" : "light";
    }
    apply(theme);

    // The toggle button is not in the document yet, so its clicks are caught on the document.
    document.addEventListener("click", function (event) {
        if (!event.target.closest || !event.target.closest("[data-theme-toggle]")) return;
        var next = root.getAttribute("data-theme") === "dark" ? "light" : "dark";
        apply(next);
        try { localStorage.setItem(key, next); } catch (e) { /* the choice lasts for this page only */ }
    });
    document.addEventListener("DOMContentLoaded", function () { apply(root.getAttribute("data-theme")); });
})();
