// Batch pages write progress bars with their percentage in aria-valuenow; size them from it.
(function () {
    function sizeProgressBars() {
        var bars = document.querySelectorAll('.batch-progress');
        for (var i = 0; i < bars.length; i++) {
            bars[i].style.width = bars[i].getAttribute('aria-valuenow') + '%';
        }
    }

    if (document.readyState === 'loading') {
        document.addEventListener('DOMContentLoaded', sizeProgressBars);
    } else {
        sizeProgressBars();
    }
})();
