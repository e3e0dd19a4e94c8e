'use strict';
// Loaded with defer from every page, so the markup is already parsed here.

// Scales each amount by the chosen servings over the servings the recipe was written for.
const servings = document.getElementById('servings');
if (servings) {
  servings.addEventListener('input', () => {
    const factor = Number(servings.value) / Number(servings.dataset.original);
    if (!(factor > 0)) return;
    document.querySelectorAll('.amount[data-amount]').forEach(amount => {
      amount.textContent = (Number(amount.dataset.amount) * factor)
        .toLocaleString(document.documentElement.lang, { maximumFractionDigits: 2 });
    });
  });
}

// Keeps the ticked ingredients of each recipe across reloads; the recipe and cooking pages share them.
document.querySelectorAll('[data-ingredient-list]').forEach(list => {
  const key = 'ingredients:' + list.dataset.ingredientList;
  const ticked = new Set(JSON.parse(localStorage.getItem(key) || '[]'));
  const boxes = [...list.querySelectorAll('input[data-ingredient-id]')];
  boxes.forEach(box => {
    box.checked = ticked.has(box.dataset.ingredientId);
    box.addEventListener('change', () => localStorage.setItem(key,
      JSON.stringify(boxes.filter(item => item.checked).map(item => item.dataset.ingredientId))));
  });
});

// Cooking page: one step at a time, with its own completion mark and timer. The current step and
// the completed steps of each recipe are kept across reloads under the page's cook key.
const steps = [...document.querySelectorAll('.cook-step')];
if (steps.length > 0) {
  const current = document.getElementById('cook-current');
  const complete = document.querySelector('[data-cook-complete]');
  const key = 'cooking:' + document.querySelector('[data-cook-key]').dataset.cookKey;
  const saved = JSON.parse(localStorage.getItem(key) || '{}');
  const done = new Set(saved.done || []);
  let index = 0;
  const show = next => {
    index = Math.min(Math.max(next, 0), steps.length - 1);
    steps.forEach((step, i) => { step.hidden = i !== index; });
    current.textContent = index + 1;
    complete.textContent = done.has(index) ? complete.dataset.labelCompleted : complete.dataset.labelComplete;
    complete.classList.toggle('done', done.has(index));
    localStorage.setItem(key, JSON.stringify({ index, done: [...done] }));
  };
  show(saved.index || 0);
  document.querySelector('[data-cook-prev]').addEventListener('click', () => show(index - 1));
  document.querySelector('[data-cook-next]').addEventListener('click', () => show(index + 1));
  complete.addEventListener('click', () => {
    if (!done.delete(index)) done.add(index);
    show(index);
  });

  steps.forEach(step => {
    const display = step.querySelector('[data-timer-display]');
    const total = Number(step.dataset.timerSeconds);
    if (!display || !(total > 0)) return;
    let left = total;
    let end = 0;
    let ticker = null;
    const render = () => {
      display.textContent = String(Math.floor(left / 60)).padStart(2, '0') + ':' + String(left % 60).padStart(2, '0');
      display.classList.toggle('finished', left === 0);
    };
    const pause = () => { clearInterval(ticker); ticker = null; };
    // Counts against the end time, because browsers slow down intervals in background tabs.
    step.querySelector('[data-timer-start]').addEventListener('click', () => {
      if (ticker || left === 0) return;
      end = Date.now() + left * 1000;
      ticker = setInterval(() => {
        left = Math.max(0, Math.ceil((end - Date.now()) / 1000));
        render();
        if (left === 0) pause();
      }, 250);
    });
    step.querySelector('[data-timer-pause]').addEventListener('click', pause);
    step.querySelector('[data-timer-reset]').addEventListener('click', () => { pause(); left = total; render(); });
  });
}
