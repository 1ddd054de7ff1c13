// Stand-in for SharePoint's client dialog script: the SP.UI.ModalDialog members that TalveVo's pages call.
var SP = SP || {};
SP.UI = SP.UI || {};
SP.UI.DialogResult = { invalid: -1, cancel: 0, OK: 1 };
SP.UI.ModalDialog = {
    // Opens options.url in a frame over the page
    showModalDialog: function (options) {
        var cover = document.createElement('div');
        cover.style.cssText = 'position:fixed;left:0;top:0;right:0;bottom:0;z-index:10000;background:rgba(0,0,0,0.4)';
        var box = document.createElement('div');
        box.style.cssText = 'margin:60px auto;padding:8px;background:white;font:12pt Segoe UI;width:' + (options.width || 400) + 'px';
        box.appendChild(document.createTextNode(options.title || ''));
        var frame = document.createElement('iframe');
        frame.src = options.url;
        frame.style.cssText = 'display:block;border:0;width:100%;height:' + (options.height || 300) + 'px';
        frame.closeDialog = function (result, value) {
            document.body.removeChild(cover);
            if (options.dialogReturnValueCallback)
                options.dialogReturnValueCallback(result, value);
        };
        box.appendChild(frame);
        cover.appendChild(box);
        document.body.appendChild(cover);
    },
    // Called inside the dialog: closes it and hands the result to the page that opened it
    commonModalDialogClose: function (result, value) {
        window.frameElement.closeDialog(result, value);
    },
    RefreshPage: function (result) {
        if (result == SP.UI.DialogResult.OK)
            window.location.reload();
    }
};
