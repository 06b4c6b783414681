// Stand-in for SharePoint's SP.Ribbon.js: the page manager that page components register with. The
// stand-in ribbon's buttons run their commands through it and are enabled while a component can handle them.
SP.Ribbon = SP.Ribbon || {};
SP.Ribbon.PageManager = {
    instance: {
        components: [],
        addPageComponent: function (component) {
            this.components.push(component);
            this.refreshCommandUI();
        },
        componentFor: function (commandId) {
            return this.components.filter(function (c) { return c.canHandleCommand(commandId); })[0];
        },
        executeRootCommand: function (commandId) {
            var component = this.componentFor(commandId);
            return component ? component.handleCommand(commandId) : false;
        },
        refreshCommandUI: function () {
            var buttons = document.querySelectorAll("input.ribbon-command");
            for (var i = 0; i < buttons.length; i++) {
                buttons[i].disabled = !this.componentFor(buttons[i].value);
            }
        }
    },
    get_instance: function () { return this.instance; }
};
document.addEventListener("DOMContentLoaded", function () { SP.Ribbon.PageManager.get_instance().refreshCommandUI(); });
SP.SOD.notifyScriptLoadedAndExecuteWaitingJobs("SP.Ribbon.js");
