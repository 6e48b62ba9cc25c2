// The bridge to the window, which runs it in an if block before the page's own scripts.
(function () {
  var answers = {
    'backup-saved': '백업을 저장했습니다.',
    'backup-canceled': '백업을 취소했습니다.',
    'backup-error': '백업을 저장하지 못했습니다.',
    'voice-typing-unavailable': '지금은 음성 입력을 쓸 수 없습니다.'
  };
  function post(message) { chrome.webview.postMessage(message); }
  chrome.webview.addEventListener('message', function (e) {
    if (answers[e.data]) document.getElementById('status').textContent = answers[e.data];
  });
  document.addEventListener('DOMContentLoaded', function () {
    var planner = document.getElementById('planner'), height = 0;
    new ResizeObserver(function () {
      var next = Math.ceil(planner.getBoundingClientRect().height);
      if (next !== height) post('planner-height:' + (height = next));
    }).observe(planner);
    document.getElementById('contact').addEventListener('click', function (e) {
      e.preventDefault();
      post('open-external:' + this.href);
    });
    var voice = document.getElementById('voice');
    // Voice typing types into the focused field, so the button leaves the focus there.
    voice.addEventListener('mousedown', function (e) { e.preventDefault(); });
    voice.addEventListener('click', function () { post('start-voice-typing'); });
    document.getElementById('diary-backup').addEventListener('click', function () { post(backup(false)); });
    document.getElementById('full-backup').addEventListener('click', function () { post(backup(true)); });
  });
})();
