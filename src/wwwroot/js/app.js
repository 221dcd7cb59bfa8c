// Page helpers called from .NET through IJSRuntime.

window.toggleFullScreen = function () {
    return document.fullscreenElement
        ? document.exitFullscreen()
        : document.documentElement.requestFullscreen();
};

window.downloadCsvFile = function (fileName, content) {
    const url = URL.createObjectURL(new Blob([content], { type: 'text/csv;charset=utf-8' }));
    const link = document.createElement('a');
    link.href = url;
    link.download = fileName;
    document.body.appendChild(link);
    link.click();
    link.remove();
    setTimeout(function () { URL.revokeObjectURL(url); }, 1000);
};

// F11 goes to WindowService, which switches the native window's presenter.
document.addEventListener('keydown', function (e) {
    if (e.key === 'F11') {
        e.preventDefault();
        DotNet.invokeMethodAsync('ElriRia.SensorTerminal', 'ToggleFullscreenFromJS');
    }
});
