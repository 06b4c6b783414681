// Stand-in for SharePoint's SP.Ribbon.js: the page manager that page components register with.
SP.Ribbon = SP.Ribbon || {};
SP.Ribbon.PageManager = {
    instance: { components: [], addPageComponent: function (component) { this.components.push(component); } },
    get_instance: function () { return this.instance; }
};
SP.SOD.notifyScriptLoadedAndExecuteWaitingJobs("SP.Ribbon.js");
