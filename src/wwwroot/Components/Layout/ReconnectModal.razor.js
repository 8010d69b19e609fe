// Drives #components-reconnect-modal: Blazor reports each reconnection state on it; the dialog opens, shows the matching paragraph (app.css keys on the state class) and its buttons retry or resume.
const dialog = document.getElementById("components-reconnect-modal");
const seconds = document.getElementById("components-seconds-to-next-attempt");

function setState(state) {
    dialog.className = "components-reconnect-" + state;
    if (state === "hide") { if (dialog.open) dialog.close(); }
    else if (!dialog.open) dialog.showModal();
}

async function retry() {
    setState("show");
    try {
        // false: the server no longer knows the circuit; resuming it is the next way back, a reload the last.
        if (await Blazor.reconnect()) return;
        if (!(await Blazor.resumeCircuit())) location.reload();
    } catch {
        setState("failed");
    }
}

async function resume() {
    try {
        if (!(await Blazor.resumeCircuit())) setState("resume-failed");
    } catch {
        setState("resume-failed");
    }
}

dialog.addEventListener("components-reconnect-state-changed", e => {
    const d = e.detail || {};
    if (d.state === "rejected") { location.reload(); return; }
    if (d.state === "retrying" && seconds) seconds.textContent = d.secondsToNextAttempt ?? "";
    setState(d.state);
    if (d.state === "failed") document.addEventListener("visibilitychange", function onVisible() {
        if (document.visibilityState !== "visible") return;
        document.removeEventListener("visibilitychange", onVisible);
        retry();
    });
});
document.getElementById("components-reconnect-button")?.addEventListener("click", retry);
document.getElementById("components-resume-button")?.addEventListener("click", resume);
