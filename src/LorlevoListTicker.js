// The ticker's scroller: shows the HTML entries of content one after another in div, each for
// delay milliseconds, then starts again from the first.
function pausescroller(content, div, delay) {
    var index = 0;
    function show() {
        div.innerHTML = content[index];
        index = (index + 1) % content.length;
        setTimeout(show, delay);
    }
    show();
}
