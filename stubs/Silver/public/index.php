<?php
// Stand-in for the Silver Laravel app's front page: every path answers with one line.
echo 'Silver (stand-in): ' . htmlspecialchars($_SERVER['REQUEST_URI']) . "\n";
