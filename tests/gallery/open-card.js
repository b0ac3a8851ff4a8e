// Opens the local gallery's page in jsdom as a guest's phone does, lets a new print land in the gallery
// folder, lets the page poll once more, then taps the card of an older print and prints the viewer's image URL.
// node open-card.js <gallery URL> <gallery folder> <new print's name> <older print's name>
const { JSDOM } = require('jsdom');
const fs = require('fs');
const path = require('path');

const [url, folder, newPrint, olderPrint] = process.argv.slice(2);
const sleep = ms => new Promise(resolve => setTimeout(resolve, ms));

(async () => {
    const html = await (await fetch(url)).text();
    const { window } = new JSDOM(html, {
        url,
        runScripts: 'dangerously',
        beforeParse(window) {
            window.fetch = resource => fetch(new URL(resource, url));
            window.Element.prototype.scrollIntoView = () => {};
        }
    });
    const document = window.document;

    while (!document.querySelector('.photo-card')) await sleep(50); // the page's first load
    fs.writeFileSync(path.join(folder, newPrint), Buffer.from([0xFF, 0xD8, 9]));
    await window.loadGallery(false);

    const card = [...document.querySelectorAll('.photo-card')].find(c => c.querySelector('img').alt === olderPrint);
    card.click();
    console.log(document.getElementById('viewerImage').getAttribute('src'));
    window.close();
})().catch(error => { console.error(error); process.exit(1); });
