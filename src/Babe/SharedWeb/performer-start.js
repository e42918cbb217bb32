window.babeHost.style('performer.css');
