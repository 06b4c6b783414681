// Stand-in for SharePoint's client start-up script: the functions its pages rely on.
var SP = SP || {};
SP.UI = SP.UI || {};
SP.UI.DialogResult = { invalid: -1, cancel: 0, OK: 1 };
SP.SOD = SP.SOD || {
    loaded: {}, waiting: {},
    notifyScriptLoadedAndExecuteWaitingJobs: function (name) {
        SP.SOD.loaded[name] = true;
        (SP.SOD.waiting[name] || []).forEach(function (f) { f(); });
        SP.SOD.waiting[name] = [];
    }
};
function ExecuteOrDelayUntilScriptLoaded(func, name) {
    if (SP.SOD.loaded[name]) { func(); return true; }
    (SP.SOD.waiting[name] = SP.SOD.waiting[name] || []).push(func);
    return false;
}
// A page opened as a dialog hands its result to the opener; opened alone it shows the result.
function commonModalDialogClose(result, value) {
    if (window.frameElement && window.frameElement.commonModalDialogClose) {
        window.frameElement.commonModalDialogClose(result, value);
    } else {
        document.title = "dialog closed: " + result + " " + value;
    }
}
