// Ribbon page component of the action's pages: hands the ribbon's commands to the functions the
// page registered (getGlobalCommands, commandEnabled, handleCommand).
var GalvaTro = window.GalvaTro || {};
GalvaTro.Nintex = GalvaTro.Nintex || {};
GalvaTro.Nintex.PowerActivity = GalvaTro.Nintex.PowerActivity || {};
GalvaTro.Nintex.PowerActivity.Ribbon = {
    RibbonAppPageComponent: {
        initialize: function () {
            SP.Ribbon.PageManager.get_instance().addPageComponent(this);
        },
        getFocusedCommands: function () {
            return [];
        },
        getGlobalCommands: function () {
            return getGlobalCommands();
        },
        canHandleCommand: function (commandId) {
            return commandEnabled(commandId);
        },
        handleCommand: function (commandId, properties, sequence) {
            return handleCommand(commandId, properties, sequence);
        }
    }
};
SP.SOD.notifyScriptLoadedAndExecuteWaitingJobs("PowerActivityRibbon.js");
