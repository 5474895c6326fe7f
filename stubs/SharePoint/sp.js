// Stand-in for SharePoint's client script (SP.SOD, SP.UI.ModalDialog) that its master page loads: only the
// members that the web part calls. A dialog opens its url in a new window.
var SP = {
  SOD: {
    executeFunc: function (key, functionName, fn) { if (fn) fn(); }
  },
  UI: {
    ModalDialog: {
      showModalDialog: function (options) { window.open(options.url, "_blank"); },
      RefreshPage: function (dialogResult) { if (dialogResult == 1) window.location.reload(); }
    }
  }
};
